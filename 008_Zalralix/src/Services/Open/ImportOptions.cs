namespace Zalralix.Services.Open;

/// <summary>
/// How an import reacts to a source bundle declaring a measurement the
/// twin knows under another id, by its name or its content.
/// </summary>
public sealed class ImportOptions
{
    public DuplicateHandling OnDuplicate { get; init; }
    /// <summary>
    /// Each options instance carries its own report, shared by every measurement import that uses
    /// these options.
    /// </summary>
    public ImportReport Report { get; } = new();

    /// <summary>
    /// The wire form; null when absent or blank.
    /// </summary>
    public static DuplicateHandling? Parse(string? value)
    {
        // Matching ignores case and surrounding whitespace, so " Skip " parses as Skip; any other
        // non-blank text throws, naming the original value.
        return value?.Trim().ToLowerInvariant() switch
        {
            null or "" => null,
            "skip" => DuplicateHandling.Skip,
            "replace" => DuplicateHandling.Replace,
            "keep" => DuplicateHandling.Keep,
            _ => throw new ArgumentException($"onDuplicate must be skip, replace or keep, not '{value}'.")
        };
    }
}

/// <summary>What an import does with a measurement the database already holds.</summary>
public enum DuplicateHandling
{
    Skip,
    Replace,
    Keep
}
