/*
 * Turns the job's JSON config into the seven list ids that the sales maintenance job reads. Any id
 * that is missing, is malformed, or comes from a config that is not an object becomes Guid.Empty,
 * which callers treat as "list not configured".
 */
using System.Text.Json;

namespace Valvilin.Sales.Maintenance;

/// <summary>Id списков продаж из <c>config</c> задания (выбирает администратор).</summary>
internal sealed class SalesJobConfig
{
    public Guid SettingsListId { get; init; }
    public Guid StagesListId { get; init; }
    public Guid DealsListId { get; init; }
    public Guid ActivitiesListId { get; init; }
    public Guid KpiDefsListId { get; init; }
    public Guid KpiTargetsListId { get; init; }
    public Guid KpiFactsListId { get; init; }

    public static SalesJobConfig From(JsonElement config)
        => new()
        {
            SettingsListId = Read(config, "settingsListId"),
            StagesListId = Read(config, "stagesListId"),
            DealsListId = Read(config, "dealsListId"),
            ActivitiesListId = Read(config, "activitiesListId"),
            KpiDefsListId = Read(config, "kpiDefsListId"),
            KpiTargetsListId = Read(config, "kpiTargetsListId"),
            KpiFactsListId = Read(config, "kpiFactsListId"),
        };

    private static Guid Read(JsonElement config, string name)
    {
        if (config.ValueKind != JsonValueKind.Object
            || !config.TryGetProperty(name, out JsonElement element))
        {
            return Guid.Empty;
        }

        // String values are parsed as they are, and other JSON kinds are parsed from their raw
        // JSON text. Anything that does not parse as a GUID yields Guid.Empty instead of throwing.
        return Guid.TryParse(element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString(), out Guid id)
            ? id
            : Guid.Empty;
    }
}
