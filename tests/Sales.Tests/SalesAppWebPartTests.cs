/*
 * Drives the sales web part directly with a hand-built context and checks two things: the HTML
 * that render produces from list-id properties, and the roles that the whoami action reports as
 * JSON. Each test writes its properties as JSON text and reads Content or Error off the result.
 */
using System.Text.Json;
using Portal.WebPart.Sdk;
using SymeLio;

namespace Sales.Tests;

public class SalesAppWebPartTests
{
    /// <summary>
    /// The manager holds this group, and the whoami test sets it as managersGroupId, so manager
    /// membership turns on this one value.
    /// </summary>
    private static readonly Guid Managers = new("b0000000-0000-0000-0000-000000000002");

    private static WebPartContext Context(string properties, PortalUserInfo? user = null)
        => new(new WebPartProperties(Site.Json(properties)), user);

    /// <summary>
    /// Content is parsed as JSON, so the test fails with a JsonException if whoami returns anything
    /// else.
    /// </summary>
    private static async Task<JsonElement> Whoami(PortalUserInfo user, string properties)
        => Site.Json((await new SalesAppWebPart().HandleActionAsync("whoami", Site.Json("{}"), Context(properties, user), default)).Content);

    [Fact]
    public async Task RenderGivesContainerWithSetListsOrHint()
    {
        // The admins group holds markup with quotes so the test can check that it comes out
        // attribute-escaped. No contacts list is set, so that attribute must be absent.
        string properties = $$"""
            {"dealsListId":"{{Site.Deals}}","stagesListId":"{{Site.Stages}}","companiesListId":"{{Site.Kpis}}",
             "settingsListId":"{{Site.Settings}}","adminsGroupId":"<b id=\"x\">"}
            """;
        string html = (await new SalesAppWebPart().RenderAsync(Context(properties), default)).Content;

        Assert.StartsWith("<div class=\"sls-spa-host sls-page\"", html);
        Assert.Contains($"data-deals-list=\"{Site.Deals}\"", html);
        Assert.Contains($"data-stages-list=\"{Site.Stages}\"", html);
        Assert.Contains($"data-companies-list=\"{Site.Kpis}\"", html);
        Assert.Contains($"data-settings-list=\"{Site.Settings}\"", html);
        Assert.DoesNotContain("data-contacts-list", html);
        Assert.Contains("data-admins-group=\"&lt;b id=&quot;x&quot;&gt;\"", html);
        Assert.EndsWith(" data-manifest-key=\"valvilin.sales.app\"><p class=\"muted\">Загрузка продаж…</p></div>", html);
        foreach (string required in new[] { "dealsListId", "stagesListId", "companiesListId" })
        {
            // Replacing a key with "unset" drops that property, so it reads as missing. Each of
            // the three lists, missing alone, is expected to turn the container into a hint.
            string hint = (await new SalesAppWebPart().RenderAsync(Context(properties.Replace(required, "unset")), default)).Content;
            Assert.StartsWith("<p class=\"webpart-hint\">", hint);
        }
    }

    [Fact]
    public async Task WhoamiGivesManagerRolesAndUnknownActionAnError()
    {
        PortalUserInfo manager = new(Guid.NewGuid(), "Иван Петров", false, [Managers]);
        JsonElement roles = await Whoami(manager, $$"""{"managersGroupId":"{{Managers}}"}""");

        Assert.False(roles.GetProperty("isAdmin").GetBoolean());
        Assert.True(roles.GetProperty("isManager").GetBoolean());
        Assert.True(roles.GetProperty("isSeller").GetBoolean());
        // An unknown action is expected to return empty content and a non-empty error rather than
        // throw.
        WebPartResult unknown = await new SalesAppWebPart().HandleActionAsync("delete", Site.Json("{}"), Context("{}", manager), default);
        Assert.Equal("", unknown.Content);
        Assert.False(string.IsNullOrEmpty(unknown.Error));
    }

    [Fact]
    public async Task WhoamiPortalAdminIsNoManagerAndNonGuidGroupGivesNoMembership()
    {
        // "managers" is not a Guid, and the admin's only group is Guid.Empty. isManager therefore
        // stays false only if an unparsable id matches no group, Guid.Empty included. Being a
        // portal admin is expected to give isAdmin and isSeller but not isManager.
        PortalUserInfo admin = new(Guid.NewGuid(), "Админ", true, [Guid.Empty]);
        JsonElement roles = await Whoami(admin, """{"managersGroupId":"managers"}""");

        Assert.True(roles.GetProperty("isAdmin").GetBoolean());
        Assert.True(roles.GetProperty("isSeller").GetBoolean());
        Assert.False(roles.GetProperty("isManager").GetBoolean());
    }
}
