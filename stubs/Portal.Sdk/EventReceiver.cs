// Stand-in for the portal's SDK (Portal.EventReceiver.Sdk): what a list event receiver is handed.
using System.Text.Json;
using Portal.Contracts;
using Portal.Contracts.Lists;

namespace Portal.EventReceiver.Sdk;

public interface IEventReceiver
{
    Task<object?> HandleAsync(EventContext context, IReceiverApi api, CancellationToken ct);
}

public interface IReceiverApi
{
    PortalLists Lists { get; }

    PortalLog Log { get; }
}

public sealed class ReceiverApi(PortalLists lists) : IReceiverApi
{
    public PortalLists Lists => lists;

    public PortalLog Log { get; } = new();
}

/// <summary>One list event: its name, the list and item it names, and the receiver's config.</summary>
public sealed class EventContext(string eventName, Guid? listId, string? itemRef, JsonElement receiverConfig)
{
    public string EventName => eventName;

    public JsonElement ReceiverConfig => receiverConfig;

    public Guid? GetListId() => listId;

    /// <summary>The event's item read through <c>api.Lists</c>; null where the event names none or it is gone.</summary>
    public async Task<PortalListItem?> GetListItemAsync(IReceiverApi api, CancellationToken ct)
    {
        if (listId is not Guid list || string.IsNullOrWhiteSpace(itemRef))
        {
            return null;
        }

        try
        {
            return await api.Lists.GetListItemAsync(list, itemRef, ct);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
