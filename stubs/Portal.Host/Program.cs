// Stand-in for the portal that loads the three sales plug-ins. It reads a site file, creates the
// real plug-in classes, hands them the stand-in SDK objects, prints what they return and writes the
// lists and the job queue back into the site file. A write fires no further events.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Portal.Contracts;
using Portal.Contracts.Lists;
using Portal.EventReceiver.Sdk;
using Portal.TimerJob.Sdk;
using Portal.WebPart.Sdk;
using SymeLio;
using Valvilin.Sales.Maintenance;
using Valvilin.Sales.Workflow;

JsonSerializerOptions output = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
JsonObject? site = null;
try
{
    site = args.Length >= 2 ? JsonNode.Parse(File.ReadAllText(args[0])) as JsonObject : null;
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
}

if (site is null)
{
    return Usage();
}

CancellationToken ct = CancellationToken.None;
PortalLists lists = PortalLists.FromJson(site["lists"] as JsonObject);
switch (args[1])
{
    case "render" when args.Length == 2:
        Console.WriteLine((await new SalesAppWebPart().RenderAsync(WebPartContext(), ct)).Content);
        return 0;
    case "action" when args.Length is 3 or 4 && TryParse(args.Length == 4 ? args[3] : "{}", out JsonElement data):
        WebPartResult result = await new SalesAppWebPart().HandleActionAsync(args[2], data, WebPartContext(), ct);
        Console.WriteLine(result.Content);
        if (result.Error is null)
        {
            return 0;
        }

        Console.Error.WriteLine(result.Error);
        return 1;
    case "timer" when args.Length == 2:
        if (site["jobs"] is not JsonArray jobs)
        {
            site["jobs"] = jobs = new JsonArray();
        }

        TimerJobApi timerApi = new(lists, new PortalJobQueue(jobs));
        object done = await new SalesMaintenanceTimerJob().ExecuteAsync(new TimerJobContext(Element("timerJob")), timerApi, ct);
        return Save(timerApi.Log, done);
    case "event" when args.Length == 5 && Guid.TryParse(args[3], out Guid listId):
        ReceiverApi receiverApi = new(lists);
        object? handled = await new SalesWorkflowHandler().HandleAsync(new EventContext(args[2], listId, args[4], Element("receiver")), receiverApi, ct);
        return Save(receiverApi.Log, handled);
    default:
        return Usage();
}

JsonElement Element(string name) => JsonSerializer.SerializeToElement(site[name]);

WebPartContext WebPartContext()
    => new(new WebPartProperties(Element("webPart")), site["user"]?.Deserialize<PortalUserInfo>(JsonSerializerOptions.Web));

int Save(PortalLog log, object? outcome)
{
    log.Lines.ForEach(Console.WriteLine);
    Console.WriteLine(JsonSerializer.Serialize(outcome, output));
    site["lists"] = lists.ToJson();
    File.WriteAllText(args[0], site.ToJsonString(output));
    return 0;
}

static bool TryParse(string text, out JsonElement data)
{
    try
    {
        data = JsonDocument.Parse(text).RootElement;
        return true;
    }
    catch (JsonException)
    {
        data = default;
        return false;
    }
}

static int Usage()
{
    Console.Error.WriteLine("Использование: Portal.Host SITE render | action NAME [DATA] | timer | event EVENT LIST ITEM");
    return 2;
}
