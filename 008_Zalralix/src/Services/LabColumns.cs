namespace Zalralix.Services;

/// <summary>
/// The CIELAB columns of a measurement page, the further columns that go with them, and whether the page's row
/// states are conditions.
/// </summary>
public sealed record LabColumns(
    string L,
    string A,
    string B,
    IReadOnlyList<string> Others,
    bool RowStatesConditions)
{
  /// <summary>Every column id, the lab ones first and the others after them.</summary>
  public IEnumerable<string> Ids => [L, A, B, .. Others];
}
