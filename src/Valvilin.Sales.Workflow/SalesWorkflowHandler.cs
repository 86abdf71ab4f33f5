/*
 * Reacts to list item created and updated events on two configured lists. An activity stamps its
 * linked deal's last activity time. A deal is checked against its stage. HandleAsync routes each
 * event by list id to TouchDealAsync or EnforceDealAsync, and every early exit goes through Skip,
 * which logs the reason and returns a skipped result. EnforceDealAsync keeps stage_snapshot and
 * owner_snapshot on the deal so it can send a deal back to its last stage and detect owner
 * handoffs. SalesConfig reads the list ids from receiver configuration, where Guid.Empty means not
 * configured.
 */
using System.Text.Json;
using Portal.Contracts.Lists;
using Portal.EventReceiver.Sdk;

namespace Valvilin.Sales.Workflow;

public sealed class SalesWorkflowHandler : IEventReceiver
{
    public async Task<object?> HandleAsync(EventContext context, IReceiverApi api, CancellationToken ct)
    {
        var name = context.EventName;
        if (name != "listItem.created" && name != "listItem.updated")
            return Skip(api, "event");

        var cfg = SalesConfig.From(context.ReceiverConfig);
        // A missing list id becomes Guid.Empty and is skipped next, so an unconfigured config id,
        // which is also Guid.Empty, can never match below.
        var listId = context.GetListId() ?? Guid.Empty;
        var item = await context.GetListItemAsync(api, ct);
        if (item == null || listId == Guid.Empty)
            return Skip(api, "missing item");

        // Activities are tested first, so if both config ids are equal the item is handled as an
        // activity.
        if (listId == cfg.ActivitiesListId)
            return await TouchDealAsync(api, cfg, item, ct);

        if (listId == cfg.DealsListId)
            return await EnforceDealAsync(api, cfg, item, ct);

        return Skip(api, "list");
    }

    private static async Task<object> TouchDealAsync(IReceiverApi api, SalesConfig cfg, PortalListItem activity, CancellationToken ct)
    {
        var dealRef = activity.GetLookup("deal");
        if (dealRef == null || string.IsNullOrWhiteSpace(dealRef.ItemId) || cfg.DealsListId == Guid.Empty)
            return Skip(api, "activity without deal");

        PortalListItem deal;
        try
        {
            // A failed read of the deal is logged with the exception message and returned as a
            // skip rather than thrown.
            deal = await api.Lists.GetListItemAsync(cfg.DealsListId, dealRef.ItemId, ct);
        }
        catch (Exception ex)
        {
            return Skip(api, ex.Message);
        }

        var when = activity.GetString("happened_at");
        // happened_at is copied as stored; if blank, the current UTC time is written in round-trip
        // "O" format.
        deal["last_activity_at"] = string.IsNullOrWhiteSpace(when) ? DateTime.UtcNow.ToString("O") : when;
        await deal.UpdateAsync(ct);
        return new { touched = true, deal = dealRef.ItemId };
    }

    private static async Task<object> EnforceDealAsync(IReceiverApi api, SalesConfig cfg, PortalListItem deal, CancellationToken ct)
    {
        // With no stages list configured this is empty, FindStage yields null and IsIllegal is
        // false, so only snapshot bookkeeping runs.
        var stages = await LoadStagesAsync(api, cfg, ct);
        var stage = FindStage(stages, deal.GetLookup("stage"));
        var ownerId = deal.GetPerson("owner").FirstOrDefault()?.Id ?? "";
        var snapshot = deal.GetString("stage_snapshot") ?? "";
        var ownerSnap = deal.GetString("owner_snapshot") ?? "";
        var stageId = deal.GetLookup("stage")?.ItemId ?? "";

        if (IsIllegal(deal, stage))
        {
            // The restore target is the stage whose reference or Guid matches stage_snapshot;
            // failing that, the lowest sort_order stage that is neither win nor loss.
            var back = stages.FirstOrDefault(s => Same(RefOf(s), snapshot) || Same(s.Guid.ToString(), snapshot)) ?? FirstOpen(stages);
            if (back == null)
                return Skip(api, "no stage to restore");
            var backId = RefOf(back);
            // Stops a second write when the deal already holds the restore stage.
            if (Same(backId, stageId))
                return Skip(api, "already restored");
            deal["stage"] = Lookup(backId, back.GetString("title") ?? "");
            await deal.UpdateAsync(ct);
            return new { restored = true, stage = backId };
        }

        var dirty = false;
        // A blank stage is never snapshotted, so clearing the stage keeps the previous snapshot.
        if (!Same(snapshot, stageId) && !string.IsNullOrWhiteSpace(stageId))
        {
            deal["stage_snapshot"] = stageId;
            dirty = true;
        }

        // If the owner is removed, ownerId is "" and differs from a stored snapshot, so the
        // snapshot is cleared.
        var ownerChanged = !Same(ownerSnap, ownerId);
        if (ownerChanged)
        {
            deal["owner_snapshot"] = ownerId;
            dirty = true;
        }

        if (string.IsNullOrWhiteSpace(deal.GetString("last_activity_at")))
        {
            deal["last_activity_at"] = DateTime.UtcNow.ToString("O");
            dirty = true;
        }

        // All snapshot and timestamp changes go out in one update.
        if (dirty)
            await deal.UpdateAsync(ct);

        // A note is written only when one known owner replaces another. A first assignment or an
        // owner removal just updates the snapshot.
        if (ownerChanged && !string.IsNullOrWhiteSpace(ownerSnap) && !string.IsNullOrWhiteSpace(ownerId))
            await WriteHandoffAsync(api, cfg, deal, ct);

        if (!dirty && !ownerChanged)
            return Skip(api, "clean");

        return new { updated = true, stage = stageId };
    }

    private static bool IsIllegal(PortalListItem deal, PortalListItem? stage)
    {
        if (stage == null)
            return false;
        // A stage with no outcome counts as open. A loss stage is illegal only while the deal's
        // loss_reason lookup is empty.
        return string.Equals(stage.GetString("outcome") ?? "open", "loss", StringComparison.OrdinalIgnoreCase)
               && deal.GetLookup("loss_reason") == null;
    }

    private static async Task WriteHandoffAsync(IReceiverApi api, SalesConfig cfg, PortalListItem deal, CancellationToken ct)
    {
        // Without an activities list the handoff note is quietly skipped.
        if (cfg.ActivitiesListId == Guid.Empty)
            return;
        var owner = deal.GetPerson("owner").FirstOrDefault();
        var note = await api.Lists.NewListItemAsync(cfg.ActivitiesListId, ct);
        note["title"] = "Передача сделки";
        note["deal"] = Lookup(RefOf(deal), deal.GetString("title") ?? "Сделка");
        note["kind"] = "Заметка";
        note["body"] = "Сделка передана другому ответственному";
        note["happened_at"] = DateTime.UtcNow.ToString("O");
        // The author is set only when the deal has an owner; a blank principal type defaults to
        // "user".
        if (owner != null)
        {
            note["author"] = new Dictionary<string, object?>
            {
                ["principalType"] = string.IsNullOrWhiteSpace(owner.PrincipalType) ? "user" : owner.PrincipalType,
                ["id"] = owner.Id,
                ["display"] = owner.Display
            };
        }

        await note.CreateAsync(ct);
    }

    private static async Task<IReadOnlyList<PortalListItem>> LoadStagesAsync(IReceiverApi api, SalesConfig cfg, CancellationToken ct)
    {
        if (cfg.StagesListId == Guid.Empty)
            return Array.Empty<PortalListItem>();
        // Only the first 100 stages are fetched; later stages cannot be matched or chosen for
        // restore.
        var q = ListItemQueryBuilder
            .ForList(cfg.StagesListId)
            .Take(100)
            .Build();
        return await api.Lists.QueryListItemsAsync(cfg.StagesListId, q, ct);
    }

    private static PortalListItem? FindStage(IReadOnlyList<PortalListItem> stages, PortalLookupValue? lookup)
    {
        if (lookup == null)
            return null;
        // The lookup's ItemId may hold either the stage's RefOf form or its Guid; both are
        // compared case-insensitively.
        return stages.FirstOrDefault(s => Same(RefOf(s), lookup.ItemId) || Same(s.Guid.ToString(), lookup.ItemId));
    }

    /// <summary>
    /// A missing outcome counts as open and a missing sort_order sorts as 0; with no open stage the
    /// result is null.
    /// </summary>
    private static PortalListItem? FirstOpen(IReadOnlyList<PortalListItem> stages) =>
        stages.Where(s => !string.Equals(s.GetString("outcome"), "win", StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(s.GetString("outcome"), "loss", StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.GetNumber("sort_order") ?? 0)
            .FirstOrDefault();

    private static Dictionary<string, object?> Lookup(string itemId, string display) =>
        new() { ["itemId"] = itemId, ["display"] = display };

    /// <summary>
    /// Example: Id 42 gives "42"; Id 0 with a blank ItemRef gives the Guid string.
    /// </summary>
    private static string RefOf(PortalListItem item)
    {
        if (item.Id > 0)
            return item.Id.ToString();
        return string.IsNullOrWhiteSpace(item.ItemRef) ? item.Guid.ToString() : item.ItemRef;
    }

    /// <summary>
    /// Null and empty compare as equal, so an absent snapshot matches an absent value.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    private static bool IsYes(string? value, bool defaultYes)
    {
        // Blank input returns the caller's default; otherwise only the listed trimmed spellings
        // count as yes.
        if (string.IsNullOrWhiteSpace(value))
            return defaultYes;
        var v = value.Trim();
        return v == "Да" || v == "да" || v == "yes" || v == "true" || v == "1";
    }

    private static object Skip(IReceiverApi api, string reason)
    {
        api.Log.Info("Продажи: пропуск (" + reason + ")");
        return new { skipped = true, reason };
    }
}

internal sealed class SalesConfig
{
    public Guid SettingsListId { get; init; }
    public Guid StagesListId { get; init; }
    public Guid DealsListId { get; init; }
    public Guid ActivitiesListId { get; init; }

    public static SalesConfig From(JsonElement config)
    {
        return new SalesConfig
        {
            SettingsListId = Read(config, "settingsListId"),
            StagesListId = Read(config, "stagesListId"),
            DealsListId = Read(config, "dealsListId"),
            ActivitiesListId = Read(config, "activitiesListId")
        };
    }

    private static Guid Read(JsonElement config, string name)
    {
        // A non-object config, a missing property or an unparsable value all give Guid.Empty; a
        // non-string value is parsed from its raw JSON text.
        if (config.ValueKind != JsonValueKind.Object || !config.TryGetProperty(name, out var value))
            return Guid.Empty;
        return Guid.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString(), out var guid)
            ? guid
            : Guid.Empty;
    }
}
