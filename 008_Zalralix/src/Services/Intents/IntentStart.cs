namespace Zalralix.Services.Intents;

/// <summary>
/// Scope defaults to "app"; a start is in the foreground unless Background is set.
/// </summary>
public sealed record IntentStart(
    IntentOrigin Origin,
    string Scope = "app",
    string? RequestId = null,
    bool Background = false)
{
    public static IntentStart User(string scope) => new(IntentOrigin.User, scope);
    public static IntentStart Ai(string scope) => new(IntentOrigin.Ai, scope);

    /// <summary>The agent asking, when an agent asks.</summary>
    public IntentCaller? Caller { get; init; }

    /// <summary>Cancelled when the caller goes away, e.g. when an agent's key is revoked.</summary>
    public CancellationToken CallerCancellation { get; init; }

    internal bool IsBack { get; init; }
}
