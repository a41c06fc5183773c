namespace Zalralix.Services;

/// <summary>
/// The jobs that hold an item, and which of them are open.
/// </summary>
public sealed record JobsHolding(IReadOnlyList<string> JobNames, IReadOnlyList<string> OpenJobNames)
{
    /// <summary>
    /// One shared instance with empty lists, so callers get no jobs instead of null.
    /// </summary>
    public static JobsHolding None { get; } = new(Array.Empty<string>(), Array.Empty<string>());
}
