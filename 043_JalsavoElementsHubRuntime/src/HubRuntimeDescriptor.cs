using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Runtime;

/// <summary>
/// What one running Hub instance publishes about itself: one JSON file per instance,
/// named for its process id.
/// </summary>
public sealed record HubRuntimeDescriptor
{
    /// <summary>The instance's process id -- the key, and how liveness is judged.</summary>
    public required int ProcessId { get; init; }

    /// <summary>Every URL the instance is listening on, as configured.</summary>
    public required IReadOnlyList<string> Urls { get; init; }

    /// <summary>The Hub's assembly version.</summary>
    public required string Version { get; init; }

    /// <summary>The runtime name (<see cref="HubRuntimeDirectory.EnvironmentName"/>).</summary>
    public required string Environment { get; init; }

    /// <summary>The log file, or null when file logging is disabled.</summary>
    public string? LogFile { get; init; }

    /// <summary>When the instance started.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>Recorded provenance: who launched this instance.</summary>
    public required string StartedBy { get; init; }

    /// <summary>
    /// Recorded audit text: who asked to be alone (Singleton Policy, ADR-0001 A2) -- a user
    /// name, an MSI version, ... This is bookkeeping, <b>never</b> an authorization input:
    /// the Runtime ignores it and never authenticates a caller.
    /// </summary>
    public string? RequestedBy { get; init; }

    /// <summary>
    /// The base URL an in-box control panel should talk to: the first advertised address
    /// (non-https preferred), wildcard binds reachable via their loopback alias -- <c>*</c> and
    /// <c>0.0.0.0</c> mean "all interfaces", not a client destination. Null when no address
    /// can be mapped.
    /// </summary>
    public Uri? LocalBaseUrl()
    {
        // OrderBy on a bool key is stable and false sorts first, so non-https URLs come first and
        // each group keeps its configured order.
        foreach (var url in Urls.OrderBy(u => u.StartsWith("https", StringComparison.OrdinalIgnoreCase)))
        {
            if (Uri.TryCreate(url
                    .Replace("://0.0.0.0", "://localhost")
                    .Replace("://[::]", "://localhost")
                    .Replace("://+", "://localhost")
                    .Replace("://*", "://localhost")
                    .TrimEnd('/') + "/", UriKind.Absolute, out var uri))
            {
                // The first URL that parses wins; later entries are never tried.
                return uri;
            }
        }

        // Reached when Urls is empty or no entry parses as an absolute URI.
        return null;
    }
}
