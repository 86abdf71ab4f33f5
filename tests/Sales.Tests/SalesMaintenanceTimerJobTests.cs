/*
 * Runs the sales maintenance timer job over in-memory lists and checks its two passes: reminders
 * about quiet open deals, which are queued as jobs and stamped on the deal, and KPI facts computed
 * from deals and activities. Run gives each call a fresh job array, so the jobs it returns belong
 * to that run only, while the lists carry over between runs. Tests that call Run twice use this to
 * check that a second run sends no repeat reminder and adds no duplicate fact.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Portal.Contracts.Lists;
using Portal.TimerJob.Sdk;
using Valvilin.Sales.Maintenance;
using static Sales.Tests.Site;

namespace Sales.Tests;

public class SalesMaintenanceTimerJobTests
{
    /// <summary>
    /// Today's UTC date moved by whole days, written as yyyy-MM-dd, the same form GetDate returns,
    /// so stored dates compare as plain strings.
    /// </summary>
    private static string Day(int daysFromToday)
        => DateTime.UtcNow.Date.AddDays(daysFromToday).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static async Task<(JsonElement Result, JsonArray Jobs)> Run(PortalLists lists, JsonElement? config = null)
    {
        JsonArray jobs = new();
        object result = await new SalesMaintenanceTimerJob().ExecuteAsync(
            new TimerJobContext(config ?? Config), new TimerJobApi(lists, new PortalJobQueue(jobs)), default);
        return (Result(result), jobs);
    }

    /// <summary>
    /// Builds a deal with a stage and an owner but no next step and no activity dates.
    /// </summary>
    private static string QuietDeal(int id, int stage, string owner)
        => $$"""{"id":{{id}},"title":"Сделка {{id}}","stage":{{Lookup(stage)}},"owner":{{owner}}}""";

    /// <summary>
    /// ToDictionary throws on a repeated KPI id, so this helper also checks that there is at most
    /// one fact per KPI.
    /// </summary>
    private static async Task<Dictionary<string, double?>> FactsByKpi(PortalLists lists)
        => (await lists.All(Facts)).ToDictionary(f => f.GetLookup("kpi")!.ItemId, f => f.GetNumber("actual"));

    [Fact]
    public async Task RemindsOwnerOfQuietOpenDealOncePerDay()
    {
        PortalLists lists = Lists((Deals, $"[{QuietDeal(1, 1, Person(Ivan))}]"));

        (JsonElement result, JsonArray jobs) = await Run(lists);
        Assert.Equal(1, result.GetProperty("reminded").GetInt32());
        Assert.Equal(Ivan, (string?)Assert.Single(jobs)!["payload"]!["recipientUserId"]);
        // The job is expected to stamp last_nagged_on with today's date. The second run sees that
        // stamp and sends nothing.
        Assert.Equal(Day(0), (await lists.Item(Deals, 1)).GetDate("last_nagged_on"));

        (result, jobs) = await Run(lists);
        Assert.Equal(0, result.GetProperty("reminded").GetInt32());
        Assert.Empty(jobs);
    }

    [Fact]
    public async Task SkipsRunWithoutDealsListAndRemindsNobodyWithNotificationsOff()
    {
        string deals = $"[{QuietDeal(1, 1, Person(Ivan))}]";
        (JsonElement skipped, JsonArray none) = await Run(Lists((Deals, deals)), Json("{}"));
        Assert.True(skipped.GetProperty("skipped").GetBoolean());
        Assert.Empty(none);

        (JsonElement result, JsonArray jobs) = await Run(Lists((Settings, """[{"id":1,"notify_inapp_enabled":"Нет"}]"""), (Deals, deals)));
        Assert.Equal(0, result.GetProperty("reminded").GetInt32());
        Assert.Empty(jobs);
    }

    [Fact]
    public async Task DoesNotRemindFinalStagesOrOwnersWithoutGuid()
    {
        // Deal 1 sits at final stage 3. Deal 2 is open, but its owner id "ivan" is not a Guid.
        // Neither deal is expected to get a reminder.
        PortalLists lists = Lists((Deals, $$"""
            [{{QuietDeal(1, 3, Person(Ivan))}}, {{QuietDeal(2, 1, """{"principalType":"user","id":"ivan","display":"Иван"}""")}}]
            """));

        (JsonElement result, JsonArray jobs) = await Run(lists);
        Assert.Equal(0, result.GetProperty("reminded").GetInt32());
        Assert.Empty(jobs);
    }

    [Fact]
    public async Task SilenceStartsOnTheSilenceDaysDay()
    {
        string Deal(int id, int activityDaysAgo)
            => $$"""
                {"id":{{id}},"stage":{{Lookup(1)}},"owner":{{Person(Ivan)}},"next_step":"Позвонить",
                 "next_step_at":"{{Day(10)}}","last_activity_at":"{{Day(-activityDaysAgo)}}"}
                """;
        // With silence_days 3, deal 1 (last activity 3 days ago) reaches the limit and is
        // reminded, while deal 2 (2 days ago) is not. The next step set 10 days ahead does not
        // spare deal 1.
        PortalLists lists = Lists((Settings, """[{"id":1,"silence_days":3}]"""), (Deals, $"[{Deal(1, 3)}, {Deal(2, 2)}]"));

        (JsonElement result, _) = await Run(lists);
        Assert.Equal(1, result.GetProperty("reminded").GetInt32());
        Assert.Equal(Day(0), (await lists.Item(Deals, 1)).GetDate("last_nagged_on"));
        Assert.Null((await lists.Item(Deals, 2)).GetDate("last_nagged_on"));
    }

    [Fact]
    public async Task WritesDealSumFactOfOwnersWonDealsInMonthThenUpdatesIt()
    {
        string Deal(int id, int stage, string owner, string closeOn, int amount)
            => $$"""{"id":{{id}},"stage":{{Lookup(stage)}},"owner":{{Person(owner)}},"close_on":"{{closeOn}}","amount":{{amount}}}""";
        // Only deals 1 and 2 count toward the November fact: deal 3 closes in December, deal 4
        // belongs to Maria and deal 5 is at lost stage 3. The expected fact is 100 + 50 = 150.
        PortalLists lists = Lists(
            (Kpis, """[{"id":1,"title":"Выручка","source":"Сделки","unit":"Рубли","period":"Месяц"}]"""),
            (Targets, $$"""[{"id":1,"kpi":{{Lookup(1)}},"employee":{{Person(Ivan)}},"period_start":"2026-11-01"}]"""),
            (Deals, $"[{Deal(1, 2, Ivan, "2026-11-10", 100)}, {Deal(2, 2, Ivan, "2026-11-30", 50)}, {Deal(3, 2, Ivan, "2026-12-01", 1000)},"
                + $" {Deal(4, 2, Maria, "2026-11-10", 7)}, {Deal(5, 3, Ivan, "2026-11-10", 9)}]"));

        // The job runs twice, and Assert.Single then checks that the second run updated the first
        // run's fact rather than adding another.
        await Run(lists);
        (JsonElement result, _) = await Run(lists);

        Assert.Equal(1, result.GetProperty("kpi").GetInt32());
        PortalListItem fact = Assert.Single(await lists.All(Facts));
        Assert.Equal(150, fact.GetNumber("actual"));
        Assert.Equal(Ivan, fact.GetPerson("employee").Single().Id);
        Assert.Equal("2026-11-01", fact.GetDate("period_start"));
    }

    [Fact]
    public async Task KpiPassCountsEachUnitSourceAndPeriodAndLeavesManualKpis()
    {
        string Deal(int id, int stage, string closeOn, int amount)
            => $$"""{"id":{{id}},"stage":{{Lookup(stage)}},"owner":{{Person(Ivan)}},"close_on":"{{closeOn}}","amount":{{amount}}}""";
        string Activity(string author, string kind, string at)
            => $$"""{"author":{{Person(author)}},"kind":"{{kind}}","happened_at":"{{at}}"}""";
        // Creates one target for each of KPIs 1 to 5, all for Ivan and the period starting
        // 2026-10-01.
        string targets = string.Join(", ", Enumerable.Range(1, 5).Select(kpi =>
            $$"""{"kpi":{{Lookup(kpi)}},"employee":{{Person(Ivan)}},"period_start":"2026-10-01"}"""));
        PortalLists lists = Lists(
            (Kpis, """
                [{"id":1,"source":"Сделки","unit":"Проценты"}, {"id":2,"source":"Сделки","unit":"Штуки"},
                 {"id":3,"source":"Активности","activity_kind":"Звонок"}, {"id":4,"source":"Сделки","unit":"Рубли","period":"Квартал"},
                 {"id":5,"source":"Вручную","unit":"Рубли"}]
                """),
            (Targets, $"[{targets}]"),
            (Facts, $$"""[{"id":1,"kpi":{{Lookup(5)}},"employee":{{Person(Ivan)}},"period_start":"2026-10-01","actual":7,"source":"Вручную"}]"""),
            (Deals, $"[{Deal(1, 2, "2026-10-05", 100)}, {Deal(2, 3, "2026-10-06", 1)}, {Deal(3, 3, "2026-10-07", 1)},"
                + $" {Deal(4, 1, "2026-10-08", 1)}, {Deal(5, 2, "2026-12-20", 40)}, {Deal(6, 2, "2027-01-01", 1000)}]"),
            (Activities, $"[{Activity(Ivan, "Звонок", "2026-10-02T09:00:00")}, {Activity(Ivan, "Звонок", "2026-10-31T12:00:00")},"
                + $" {Activity(Ivan, "Встреча", "2026-10-03T09:00:00")}, {Activity(Maria, "Звонок", "2026-10-03T09:00:00")},"
                + $" {Activity(Ivan, "Звонок", "2026-11-01T09:00:00")}]"));

        (JsonElement result, _) = await Run(lists);

        // KPI 1 has no period, so it takes the month: 1 won of 3 won-or-lost October deals gives
        // 33.3. Deal 5 in December stays out, or the value would be 2 of 4. KPI 2 counts that one
        // won deal. KPI 3 counts Ivan's two October calls but not the meeting, Maria's call or
        // November's. KPI 4 sums won deals over the quarter, 100 + 40 = 140, leaving out deal 6 in
        // January. KPI 5 is manual, so its fact keeps 7 and is not counted in the result.
        Assert.Equal(4, result.GetProperty("kpi").GetInt32());
        Dictionary<string, double?> facts = await FactsByKpi(lists);
        Assert.Equal(33.3, facts["1"]);
        Assert.Equal(1, facts["2"]);
        Assert.Equal(2, facts["3"]);
        Assert.Equal(140, facts["4"]);
        Assert.Equal(7, facts["5"]);
    }
}
