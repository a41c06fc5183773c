namespace Zalralix.Services;

/// <summary>
/// Raised when a recycle is refused because jobs still hold the items.
/// </summary>
public sealed class RecycleRefusedException : InvalidOperationException
{
    /// <summary>
    /// Getter only, with no setter, so the names cannot be replaced after construction.
    /// </summary>
    public IReadOnlyList<string> JobNames { get; }

    public RecycleRefusedException(IReadOnlyList<string> jobNames)
        : base("Open jobs use these measurements: " + string.Join(", ", jobNames))
    {
        JobNames = jobNames;
    }
}
