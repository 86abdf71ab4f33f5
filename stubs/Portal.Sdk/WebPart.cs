// Stand-in for the portal's SDK (Portal.WebPart.Sdk): what a web part is handed and returns.
using System.Text.Json;

namespace Portal.WebPart.Sdk;

public interface IWebPart
{
    Task<WebPartResult> RenderAsync(IWebPartContext ctx, CancellationToken ct);

    Task<WebPartResult> HandleActionAsync(string action, JsonElement data, IWebPartContext ctx, CancellationToken ct);
}

public interface IWebPartContext
{
    WebPartProperties Properties { get; }

    PortalUserInfo? User { get; }
}

public sealed record WebPartContext(WebPartProperties Properties, PortalUserInfo? User) : IWebPartContext;

public sealed record WebPartResult(string Content, string? Error = null);

public sealed record PortalUserInfo(Guid Id, string DisplayName, bool IsPortalAdmin, IReadOnlyList<Guid> GroupIds);

/// <summary>The web part's properties as the portal keeps them: a JSON object.</summary>
public sealed class WebPartProperties(JsonElement values)
{
    /// <summary>"" where missing; a non-string value as its JSON text.</summary>
    public string GetString(string name)
        => values.ValueKind == JsonValueKind.Object && values.TryGetProperty(name, out JsonElement v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ToString())
            : "";

    /// <summary>Guid.Empty where missing or not a Guid.</summary>
    public Guid GetGuid(string name) => Guid.TryParse(GetString(name), out Guid id) ? id : Guid.Empty;
}
