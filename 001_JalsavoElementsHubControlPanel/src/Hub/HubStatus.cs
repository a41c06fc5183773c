namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>What the Control Panel knows about the hub it manages.</summary>
/// <remarks>
/// A snapshot, not live state: by the time the UI reads it the hub may have changed.
/// The supervisor replaces it with a new one — an immutable-data replacement rather
/// than a setter — so a reader never sees a half-updated picture.
/// </remarks>
public sealed record HubStatus
{
    /// <summary>Where the hub is in its lifecycle.</summary>
    public HubState State { get; init; }

    /// <summary>Present when something answered the health check.</summary>
    public Uri? BaseUrl { get; init; }

    /// <summary>Version reported by the hub that answered.</summary>
    public string? Version { get; init; }

    /// <summary>The child or the found instance; null once it is gone.</summary>
    public int? ProcessId { get; init; }

    /// <summary>Was it started by a control panel (its <c>--started-by</c> option) rather than by another client?</summary>
    public bool IsOwned { get; init; }

    /// <summary>
    /// The client that asked for it to be started, as the Hub recorded it; absent when
    /// none was recorded.
    /// </summary>
    public string? RequestedBy { get; init; }

    /// <summary>
    /// Can this panel stop it? False for an older Hub attached to on a fixed port: it has
    /// no lifecycle endpoint.
    /// </summary>
    public bool CanStop { get; init; }

    /// <summary>Extra context for the state — a path, a version number, an error message.</summary>
    public HubMessage? Message { get; init; }

    /// <summary>Where the hub's console output is written.</summary>
    public string? LogFile { get; init; }

    /// <summary>
    /// Null when the Hub was found without a runtime descriptor.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }
}

/// <summary>
/// A message to show in the user's language. It carries a key and arguments rather
/// than a finished string, so the text is chosen where it is shown.
/// </summary>
public sealed record HubMessage(string Key, params object[] Args);
