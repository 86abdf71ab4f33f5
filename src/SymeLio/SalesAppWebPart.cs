/*
 * Renders a placeholder host element for a client-side sales app and answers that app's "whoami"
 * action with the current user's role flags. Rendering returns a hint instead of the host unless
 * the deals, stages and companies lists are all set. Every list id that is set becomes a data
 * attribute, and the three group properties always do. The "whoami" handler checks the same group
 * properties by parsing them as GUIDs and matching them against the user's group ids.
 */
using System.Text;
using System.Text.Json;
using Portal.WebPart.Sdk;

namespace SymeLio;

public sealed class SalesAppWebPart : IWebPart
{
    public Task<WebPartResult> RenderAsync(IWebPartContext ctx, CancellationToken ct)
    {
        var deals = ctx.Properties.GetGuid("dealsListId");
        var stages = ctx.Properties.GetGuid("stagesListId");
        var companies = ctx.Properties.GetGuid("companiesListId");
        // Only these three lists are required; if any is missing, the result is a hint paragraph
        // with null as its second argument.
        if (deals == Guid.Empty || stages == Guid.Empty || companies == Guid.Empty)
        {
            return Task.FromResult(new WebPartResult(
                SlsHtml.Hint("Укажите списки сделок, этапов и компаний в свойствах WebPart."),
                null));
        }

        var html = new StringBuilder();
        html.Append("<div class=\"sls-spa-host sls-page\" id=\"sls-spa-root\" ");
        // An optional list left as an empty GUID adds no attribute, so the client sees the
        // attribute absent rather than blank.
        Append(html, "data-settings-list", ctx.Properties.GetGuid("settingsListId"));
        Append(html, "data-stages-list", stages);
        Append(html, "data-reasons-list", ctx.Properties.GetGuid("lossReasonsListId"));
        Append(html, "data-competitors-list", ctx.Properties.GetGuid("competitorsListId"));
        Append(html, "data-companies-list", companies);
        Append(html, "data-contacts-list", ctx.Properties.GetGuid("contactsListId"));
        Append(html, "data-deals-list", deals);
        Append(html, "data-activities-list", ctx.Properties.GetGuid("activitiesListId"));
        Append(html, "data-kpis-list", ctx.Properties.GetGuid("kpiDefsListId"));
        Append(html, "data-targets-list", ctx.Properties.GetGuid("kpiTargetsListId"));
        Append(html, "data-facts-list", ctx.Properties.GetGuid("kpiFactsListId"));
        Append(html, "data-plans-list", ctx.Properties.GetGuid("weekPlansListId"));
        Append(html, "data-squads-list", ctx.Properties.GetGuid("squadsListId"));
        Append(html, "data-members-list", ctx.Properties.GetGuid("squadMembersListId"));
        // The group ids are written as raw escaped strings even when unset, which gives an
        // attribute with an empty value.
        html.Append($" data-admins-group=\"{SlsHtml.EscapeAttr(ctx.Properties.GetString("adminsGroupId"))}\" ");
        html.Append($" data-managers-group=\"{SlsHtml.EscapeAttr(ctx.Properties.GetString("managersGroupId"))}\" ");
        html.Append($" data-sellers-group=\"{SlsHtml.EscapeAttr(ctx.Properties.GetString("sellersGroupId"))}\" ");
        html.Append(" data-manifest-key=\"valvilin.sales.app\">");
        html.Append("<p class=\"muted\">Загрузка продаж…</p></div>");
        return Task.FromResult(new WebPartResult(html.ToString()));
    }

    public Task<WebPartResult> HandleActionAsync(string action, JsonElement data, IWebPartContext ctx, CancellationToken ct)
    {
        // The action name is compared case-insensitively; any other action gets an empty body and
        // an error message.
        if (!string.Equals(action, "whoami", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new WebPartResult("", "Неизвестное действие"));
        }

        var user = ctx.User;
        var isAdmin = user?.IsPortalAdmin == true || InGroup(user, ctx.Properties.GetString("adminsGroupId"));
        var isManager = InGroup(user, ctx.Properties.GetString("managersGroupId"));
        // Roles nest, so admins and managers also count as sellers. For example, a user only in
        // the managers group gets isManager and isSeller true and isAdmin false.
        var isSeller = isAdmin || isManager || InGroup(user, ctx.Properties.GetString("sellersGroupId"));
        // With no user, id and displayName serialize as null and every flag is false.
        return Task.FromResult(new WebPartResult(JsonSerializer.Serialize(new
        {
            id = user?.Id,
            displayName = user?.DisplayName,
            isPortalAdmin = user?.IsPortalAdmin == true,
            isAdmin,
            isManager,
            isSeller,
        })));
    }

    private static bool InGroup(PortalUserInfo? user, string groupRaw)
    {
        // A null user, or a group string that does not parse as a GUID, gives false, so an unset
        // group property never matches.
        return user is not null && Guid.TryParse(groupRaw, out var group) && user.GroupIds.Contains(group);
    }

    private static void Append(StringBuilder html, string attr, Guid id)
    {
        if (id == Guid.Empty)
        {
            return;
        }

        // Each attribute carries spaces on both sides, so consecutive appends stay separated in
        // the tag.
        html.Append($" {attr}=\"{SlsHtml.EscapeAttr(id.ToString())}\" ");
    }
}
