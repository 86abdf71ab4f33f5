/*
 * Shared fixtures for the sales tests: fixed list Guids, the plug-in config that names them, JSON
 * builders for lookup and person fields, and extension methods that read items back from a store.
 * Lists builds a fresh PortalLists from the seeded stage list plus whatever lists a test passes,
 * so each test works on its own store.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Portal.Contracts.Lists;

namespace Sales.Tests;

/// <summary>The lists and the config that the portal hands the plug-ins in these tests.</summary>
internal static class Site
{
    public static readonly Guid Settings = new("10000000-0000-0000-0000-000000000001");
    public static readonly Guid Stages = new("10000000-0000-0000-0000-000000000002");
    public static readonly Guid Deals = new("10000000-0000-0000-0000-000000000005");
    public static readonly Guid Activities = new("10000000-0000-0000-0000-000000000006");
    public static readonly Guid Kpis = new("10000000-0000-0000-0000-000000000007");
    public static readonly Guid Targets = new("10000000-0000-0000-0000-000000000008");
    public static readonly Guid Facts = new("10000000-0000-0000-0000-000000000009");
    /// <summary>
    /// Person ids are kept as strings because they are spliced into person JSON and compared with
    /// the ids that GetPerson and GetString return.
    /// </summary>
    public const string Ivan = "d0000000-0000-0000-0000-000000000001";
    public const string Maria = "d0000000-0000-0000-0000-000000000002";

    /// <summary>
    /// Names all seven list Guids. Tests that need a list to be missing pass their own config
    /// instead.
    /// </summary>
    public static JsonElement Config { get; } = Json($$"""
        {"settingsListId":"{{Settings}}","stagesListId":"{{Stages}}","dealsListId":"{{Deals}}","activitiesListId":"{{Activities}}",
         "kpiDefsListId":"{{Kpis}}","kpiTargetsListId":"{{Targets}}","kpiFactsListId":"{{Facts}}"}
        """);

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Serializes a plug-in's result object so tests can read its properties by name.
    /// </summary>
    public static JsonElement Result(object? result) => JsonSerializer.SerializeToElement(result);

    public static string Person(string id) => $$"""{"principalType":"user","id":"{{id}}","display":"{{id}}"}""";

    /// <summary>
    /// itemId is written as text, so a lookup to item 1 reads back as "1" whatever type is passed.
    /// </summary>
    public static string Lookup(object itemId) => $$"""{"itemId":"{{itemId}}","display":"{{itemId}}"}""";

    /// <summary>Stage 1 is open, 2 won and 3 lost; the other lists are given as JSON arrays.</summary>
    public static PortalLists Lists(params (Guid List, string Items)[] lists)
    {
        JsonObject json = new()
        {
            [Stages.ToString()] = JsonNode.Parse("""
                [{"id":1,"title":"Переговоры","outcome":"open","sort_order":1},
                 {"id":2,"title":"Выиграна","outcome":"win","is_final":"Да","sort_order":2},
                 {"id":3,"title":"Проиграна","outcome":"loss","is_final":"Да","sort_order":3}]
                """),
        };
        // Each passed list is assigned after the seeded stages, so passing Stages replaces them.
        foreach ((Guid list, string items) in lists)
        {
            json[list.ToString()] = JsonNode.Parse(items);
        }

        return PortalLists.FromJson(json);
    }

    /// <summary>
    /// Matches by id, itemRef or guid text. The stub throws KeyNotFoundException when nothing
    /// matches.
    /// </summary>
    public static Task<PortalListItem> Item(this PortalLists lists, Guid list, object id)
        => lists.GetListItemAsync(list, id.ToString()!, default);

    /// <summary>
    /// The builder's default Take is int.MaxValue, so this returns the whole list.
    /// </summary>
    public static Task<IReadOnlyList<PortalListItem>> All(this PortalLists lists, Guid list)
        => lists.QueryListItemsAsync(list, ListItemQueryBuilder.ForList(list).Build(), default);
}
