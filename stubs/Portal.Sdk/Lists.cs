// Stand-in for the portal's SDK (Portal.Contracts.Lists): the list items and the list API that the
// sales plug-ins call, over an in-memory list store. The real portal cannot be had here.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Portal.Contracts.Lists;

public sealed record PortalLookupValue(string ItemId, string Display);

public sealed record PortalPersonValue(string Id, string Display, string PrincipalType);

public sealed record ListItemQuery(Guid ListId, int Take);

public sealed class ListItemQueryBuilder
{
    private readonly Guid _listId;
    private int _take = int.MaxValue;

    private ListItemQueryBuilder(Guid listId) => _listId = listId;

    public static ListItemQueryBuilder ForList(Guid listId) => new(listId);

    public ListItemQueryBuilder Take(int count)
    {
        _take = count;
        return this;
    }

    public ListItemQuery Build() => new(_listId, _take);
}

/// <summary>
/// A copy of one stored item: its fields are JSON values, and only UpdateAsync and CreateAsync
/// change what the store holds.
/// </summary>
public sealed class PortalListItem
{
    private readonly PortalLists _store;
    private readonly Guid _listId;
    private readonly JsonObject _fields;

    internal PortalListItem(PortalLists store, Guid listId, JsonObject fields)
    {
        _store = store;
        _listId = listId;
        _fields = fields;
    }

    public int Id => (int)(GetNumber("id") ?? 0);

    public string? ItemRef => GetString("itemRef");

    public Guid Guid => Guid.TryParse(GetString("guid"), out Guid id) ? id : Guid.Empty;

    public object? this[string field]
    {
        set => _fields[field] = JsonSerializer.SerializeToNode(value);
    }

    public string? GetString(string field) => Text(_fields[field]);

    public double? GetNumber(string field)
        => double.TryParse(GetString(field), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : null;

    /// <summary>The date as <c>yyyy-MM-dd</c>, as written, where the value is a date or a date-time.</summary>
    public string? GetDate(string field)
        => DateTimeOffset.TryParse(GetString(field), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;

    public DateTime? GetDateTimeLocal(string field)
        => DateTime.TryParse(GetString(field), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;

    public PortalLookupValue? GetLookup(string field)
        => _fields[field] is JsonObject o ? new PortalLookupValue(Text(o["itemId"]) ?? "", Text(o["display"]) ?? "") : null;

    /// <summary>One person object or an array of them; empty where the field is missing.</summary>
    public IReadOnlyList<PortalPersonValue> GetPerson(string field)
    {
        IEnumerable<JsonObject> people = _fields[field] switch
        {
            JsonObject one => [one],
            JsonArray many => many.OfType<JsonObject>(),
            _ => [],
        };
        return people.Select(p => new PortalPersonValue(Text(p["id"]) ?? "", Text(p["display"]) ?? "", Text(p["principalType"]) ?? "")).ToList();
    }

    public Task UpdateAsync(CancellationToken ct)
    {
        _store.Update(_listId, _fields);
        return Task.CompletedTask;
    }

    public Task CreateAsync(CancellationToken ct)
    {
        _store.Create(_listId, _fields);
        return Task.CompletedTask;
    }

    /// <summary>Text as it is; a number or a boolean as its JSON text.</summary>
    private static string? Text(JsonNode? node)
        => node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : node?.ToJsonString();
}

/// <summary>The in-memory list store: one list of items per list Guid.</summary>
public sealed class PortalLists
{
    private readonly Dictionary<Guid, List<JsonObject>> _lists = new();

    /// <summary>Fills a store from <c>{ "&lt;list guid&gt;": [ { "id": 1, ... } ] }</c>.</summary>
    public static PortalLists FromJson(JsonObject? json)
    {
        PortalLists store = new();
        foreach ((string listId, JsonNode? items) in json ?? new JsonObject())
        {
            store._lists[Guid.Parse(listId)] = (items as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => i.DeepClone().AsObject()).ToList();
        }

        return store;
    }

    public JsonObject ToJson()
    {
        JsonObject json = new();
        foreach ((Guid listId, List<JsonObject> items) in _lists)
        {
            json[listId.ToString()] = new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray());
        }

        return json;
    }

    public Task<IReadOnlyList<PortalListItem>> QueryListItemsAsync(Guid listId, ListItemQuery query, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PortalListItem>>(Items(listId).Take(query.Take).Select(i => Copy(listId, i)).ToList());

    /// <summary>The item whose Id, ItemRef or Guid text matches, ignoring case.</summary>
    public Task<PortalListItem> GetListItemAsync(Guid listId, string itemRef, CancellationToken ct)
    {
        PortalListItem? item = Items(listId).Select(i => Copy(listId, i)).FirstOrDefault(i =>
            new[] { i.Id.ToString(CultureInfo.InvariantCulture), i.ItemRef, i.Guid.ToString() }
                .Any(r => string.Equals(r, itemRef, StringComparison.OrdinalIgnoreCase)));
        return item is null
            ? throw new KeyNotFoundException($"Элемент «{itemRef}» не найден в списке {listId}.")
            : Task.FromResult(item);
    }

    public Task<PortalListItem> NewListItemAsync(Guid listId, CancellationToken ct)
        => Task.FromResult(new PortalListItem(this, listId, new JsonObject()));

    internal void Update(Guid listId, JsonObject fields)
    {
        List<JsonObject> items = Items(listId);
        int at = fields["id"] is JsonNode id ? items.FindIndex(i => JsonNode.DeepEquals(i["id"], id)) : -1;
        if (at < 0)
        {
            throw new KeyNotFoundException($"Элемент не сохранён в списке {listId}.");
        }

        items[at] = fields.DeepClone().AsObject();
    }

    /// <summary>Stores a new item under the next numeric Id and a new Guid.</summary>
    internal void Create(Guid listId, JsonObject fields)
    {
        if (!_lists.TryGetValue(listId, out List<JsonObject>? items))
        {
            _lists[listId] = items = new();
        }

        fields["id"] = items.Select(i => i["id"] is JsonValue v && v.TryGetValue(out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        fields["guid"] = Guid.NewGuid().ToString();
        items.Add(fields.DeepClone().AsObject());
    }

    private List<JsonObject> Items(Guid listId) => _lists.TryGetValue(listId, out List<JsonObject>? items) ? items : new();

    private PortalListItem Copy(Guid listId, JsonObject item) => new(this, listId, item.DeepClone().AsObject());
}
