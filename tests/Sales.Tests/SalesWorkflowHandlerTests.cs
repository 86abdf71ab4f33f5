/*
 * Feeds the sales workflow handler single list events over shared in-memory lists and checks what
 * it writes back. Activities stamp their deal's last activity, and deals get stage and owner
 * snapshots. A lost deal with no loss reason returns to its snapshotted stage, and an owner change
 * adds one handoff activity. Tests call Handle several times on the same lists and read the stored
 * items in between.
 */
using System.Text.Json;
using Portal.Contracts.Lists;
using Portal.EventReceiver.Sdk;
using Valvilin.Sales.Workflow;
using static Sales.Tests.Site;

namespace Sales.Tests;

public class SalesWorkflowHandlerTests
{
    /// <summary>
    /// The item id goes through ToString, so plain ints serve as item refs. The event name defaults
    /// to an update.
    /// </summary>
    private static async Task<JsonElement> Handle(PortalLists lists, Guid list, object item, string eventName = "listItem.updated")
        => Result(await new SalesWorkflowHandler().HandleAsync(
            new EventContext(eventName, list, item.ToString(), Config), new ReceiverApi(lists), default));

    /// <summary>
    /// snapshots is raw JSON spliced in after owner, so it must begin with a comma.
    /// </summary>
    private static string Deal(int id, int stage, string owner, string snapshots = "")
        => $$"""{"id":{{id}},"title":"Сделка {{id}}","stage":{{Lookup(stage)}},"owner":{{Person(owner)}}{{snapshots}}}""";

    [Fact]
    public async Task ActivityTouchesItsDeal()
    {
        PortalLists lists = Lists(
            (Deals, $"[{Deal(1, 1, Ivan)}]"),
            (Activities, $$"""[{"id":1,"deal":{{Lookup(1)}},"happened_at":"2026-11-12T10:30:00Z"}]"""));

        JsonElement result = await Handle(lists, Activities, 1, "listItem.created");

        Assert.True(result.GetProperty("touched").GetBoolean());
        // The deal is expected to hold happened_at as the same text, Z included.
        Assert.Equal("2026-11-12T10:30:00Z", (await lists.Item(Deals, 1)).GetString("last_activity_at"));
    }

    [Fact]
    public async Task LostDealWithoutReasonGoesBackAndOpenDealGetsSnapshots()
    {
        PortalLists lists = Lists((Deals, $$"""
            [{{Deal(1, 3, Ivan, $",\"stage_snapshot\":\"1\",\"owner_snapshot\":\"{Ivan}\"")}}, {{Deal(2, 1, Ivan)}}]
            """));

        // Deal 1 is at lost stage 3 with no loss_reason and a stage snapshot of 1, so it is
        // expected to go back to stage 1.
        Assert.True((await Handle(lists, Deals, 1)).GetProperty("restored").GetBoolean());
        Assert.Equal("1", (await lists.Item(Deals, 1)).GetLookup("stage")!.ItemId);

        // Deal 2 has no snapshots yet, so an update is expected to record its current stage id and
        // owner id.
        Assert.True((await Handle(lists, Deals, 2)).GetProperty("updated").GetBoolean());
        PortalListItem open = await lists.Item(Deals, 2);
        Assert.Equal("1", open.GetString("stage_snapshot"));
        Assert.Equal(Ivan, open.GetString("owner_snapshot"));
    }

    [Fact]
    public async Task LostDealGoesBackToStageSnapshottedByGuid()
    {
        const string Offer = "20000000-0000-0000-0000-000000000004";
        // This Stages entry replaces the seeded one. The snapshot holds stage 4's guid instead of
        // its id, and the handler is expected to resolve it to item id 4.
        PortalLists lists = Lists(
            (Stages, $$"""
                [{"id":1,"title":"Переговоры","outcome":"open","sort_order":1},
                 {"id":3,"title":"Проиграна","outcome":"loss","sort_order":3},
                 {"id":4,"guid":"{{Offer}}","title":"Предложение","outcome":"open","sort_order":2}]
                """),
            (Deals, $"[{Deal(1, 3, Ivan, $",\"stage_snapshot\":\"{Offer}\"")}]"));

        Assert.Equal("4", (await Handle(lists, Deals, 1)).GetProperty("stage").GetString());
    }

    [Fact]
    public async Task OwnerChangeWritesOneHandoffNote()
    {
        // Only the owner differs from its snapshot: Maria now, Ivan before.
        PortalLists lists = Lists((Deals, $"[{Deal(1, 1, Maria, $",\"stage_snapshot\":\"1\",\"owner_snapshot\":\"{Ivan}\"")}]"));

        await Handle(lists, Deals, 1);

        PortalListItem note = Assert.Single(await lists.All(Activities));
        Assert.Equal("1", note.GetLookup("deal")!.ItemId);
        // The note is expected to name the new owner as author, and the owner snapshot is expected
        // to move to Maria.
        Assert.Equal(Maria, note.GetPerson("author").Single().Id);
        Assert.Equal(Maria, (await lists.Item(Deals, 1)).GetString("owner_snapshot"));
    }

    [Fact]
    public async Task SkipsOtherEventsOtherListsAndActivitiesWhoseDealIsGone()
    {
        PortalLists lists = Lists(
            (Deals, $"[{Deal(1, 3, Ivan)}]"),
            (Settings, """[{"id":1}]"""),
            (Activities, $$"""[{"id":1,"deal":{{Lookup(99)}},"happened_at":"2026-11-12T10:30:00Z"}]"""));

        // The delete event and the Settings event are expected to be refused with a reason. The
        // activity pointing at missing deal 99 is skipped. Deal 1, lost with no reason, keeps
        // stage 3, since only the delete event reached it.
        Assert.Equal("event", (await Handle(lists, Deals, 1, "listItem.deleted")).GetProperty("reason").GetString());
        Assert.Equal("list", (await Handle(lists, Settings, 1)).GetProperty("reason").GetString());
        Assert.True((await Handle(lists, Activities, 1)).GetProperty("skipped").GetBoolean());
        Assert.Equal("3", (await lists.Item(Deals, 1)).GetLookup("stage")!.ItemId);
    }

    [Fact]
    public async Task FirstOwnerWritesNoHandoffNoteAndLostDealWithReasonStays()
    {
        PortalLists lists = Lists((Deals, $$"""
            [{{Deal(1, 3, Ivan, $",\"stage_snapshot\":\"1\",\"loss_reason\":{Lookup(1)}")}}]
            """));

        // A loss_reason is set, so the deal stays at stage 3. With no owner_snapshot the owner
        // counts as the first one, so no handoff note is written.
        Assert.True((await Handle(lists, Deals, 1)).GetProperty("updated").GetBoolean());

        PortalListItem deal = await lists.Item(Deals, 1);
        Assert.Equal("3", deal.GetLookup("stage")!.ItemId);
        Assert.Equal(Ivan, deal.GetString("owner_snapshot"));
        Assert.Empty(await lists.All(Activities));
    }
}
