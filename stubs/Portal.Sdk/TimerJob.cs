// Stand-in for the portal's SDK (Portal.TimerJob.Sdk): what a timer job is handed.
using System.Text.Json;
using System.Text.Json.Nodes;
using Portal.Contracts;
using Portal.Contracts.Lists;

namespace Portal.TimerJob.Sdk;

public interface ITimerJob
{
    Task<object> ExecuteAsync(TimerJobContext context, ITimerJobApi api, CancellationToken ct);
}

public sealed record TimerJobContext(JsonElement Config);

public interface ITimerJobApi
{
    PortalLists Lists { get; }

    PortalJobQueue Jobs { get; }

    PortalLog Log { get; }
}

public sealed class TimerJobApi(PortalLists lists, PortalJobQueue jobs) : ITimerJobApi
{
    public PortalLists Lists => lists;

    public PortalJobQueue Jobs => jobs;

    public PortalLog Log { get; } = new();
}

/// <summary>The portal's job queue: each job is kept as <c>{ queue, type, payload }</c>.</summary>
public sealed class PortalJobQueue(JsonArray jobs)
{
    public Task EnqueueAsync(string queue, string jobType, object payload, CancellationToken ct)
    {
        jobs.Add(new JsonObject { ["queue"] = queue, ["type"] = jobType, ["payload"] = JsonSerializer.SerializeToNode(payload) });
        return Task.CompletedTask;
    }
}
