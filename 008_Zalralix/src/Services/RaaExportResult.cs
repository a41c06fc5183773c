namespace Zalralix.Services;

/// <summary>
/// The outcome of an RAA export: how many were exported and which failed.
/// </summary>
public sealed record RaaExportResult(int Exported, IReadOnlyList<string> Failed)
{
    /// <summary>
    /// Set by init only; stays null unless a producer supplies per-failure messages.
    /// </summary>
    public IReadOnlyList<UserMessage>? FailedMessages { get; init; }
}
