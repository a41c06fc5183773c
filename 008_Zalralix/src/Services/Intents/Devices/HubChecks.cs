using System.Text.Json;

namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Prerequisite checks shared by the device intents.
/// </summary>
internal static class HubChecks
{
    /// <summary>Checks that the hub is available and reachable.</summary>
    public static async Task<IReadOnlyList<Prerequisite>> Reachable(IElementsHubService hub, CancellationToken cancellationToken)
    {
        // An unavailable hub gets no fix-up intent, since starting it cannot help; a stopped hub
        // offers ConnectHub.
        if (!hub.IsAvailable)
        {
            return [Prerequisite.Unmet("hub", "Elements Hub is not available in this application.")];
        }

        return await hub.CheckConnection(cancellationToken) is not null
            ? [Prerequisite.Met("hub")]
            : [Prerequisite.Unmet("hub", "Elements Hub is not running.", new ConnectHub())];
    }

    /// <summary>
    /// Converts the parameters from MCP JSON values to plain .NET values.
    /// </summary>
    public static IEnumerable<ElementsHubParameter>? Parameters(IReadOnlyDictionary<string, JsonElement>? parameters)
    {
        // Null stays null so the hub call can tell "no parameters" from an empty list.
        if (parameters is null)
        {
            return null;
        }

        return parameters
            .Select(pair => new ElementsHubParameter(pair.Key, Plain(pair.Value)))
            .ToList();
    }

    /// <summary>Variant that yields null values for JSON null or undefined elements.</summary>
    private static object? Plain(JsonElement element)
    {
        // Whole numbers stay Int64 and others become double, so 5 gives 5L and 2.5 gives 2.5;
        // objects and arrays pass on as their raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => element.GetRawText(),
        };
    }
}
