namespace Zalralix.Components.DataTable;

/// <summary>
/// The outcome of comparing two values.
/// </summary>
public enum ComparisonResult
{
    /// <summary>
    /// Zero value, the result when nothing else is set.
    /// </summary>
    Unknown,
    Equal,
    Less,
    Greater
}
