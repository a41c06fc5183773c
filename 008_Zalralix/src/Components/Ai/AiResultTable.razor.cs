using System.Globalization;

using InfiniLore.Lucide;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using Zalralix.Helpers;
using Zalralix.Services.Ai.Presentation;

using TextCopy;

namespace Zalralix.Components.Ai;

/// <summary>
/// Quarto-style tagged table for the AI console: a small header with the title and row
/// count, a horizontally scrolling table with sortable columns, and a single ghost button
/// that copies the whole table as tab-separated text for Excel. Every cell came from code
/// rather than from the model, so the grid is authoritative rather than transcribed.
/// </summary>
public partial class AiResultTable : ComponentBase
{
    const int CollapsedRows = 12;

    int? _sortColumn;
    bool _ascending = true;
    bool _expanded;
    bool _copied;

    /// <summary>
    /// The table to render.
    /// </summary>
    [Parameter, EditorRequired]
    public required AiTable Table { get; set; }

    [Inject]
    IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>
    /// The rows in the order they are currently shown.
    /// </summary>
    IEnumerable<IReadOnlyList<object>> VisibleRows
    {
        get
        {
            IEnumerable<IReadOnlyList<object>> rows = Table.Rows;
            if (_sortColumn is int column)
                rows = _ascending
                    ? rows.OrderBy(row => SortKey(row, column), CellComparer.Instance)
                    : rows.OrderBy(row => SortKey(row, column) is null).ThenByDescending(row => SortKey(row, column), CellComparer.Instance);

            // Truncation comes after sorting, so the collapsed view shows the first twelve rows of
            // the current order.
            return _expanded ? rows : rows.Take(CollapsedRows);
        }
    }

    void SortBy(int column)
    {
        // Clicking the sorted column flips direction; clicking a different column always starts
        // ascending.
        _ascending = _sortColumn != column || !_ascending;
        _sortColumn = column;
    }

    /// <summary>
    /// A column is numeric when its first values are numbers, which is what right-aligns the
    /// figures without the renderer having to trust the model's headers.
    /// </summary>
    bool IsNumeric(int column) =>
        Table.Rows.Take(20)
              .Select(row => column < row.Count ? row[column] : null)
              .Where(cell => AiTable.Text(cell, CultureInfo.InvariantCulture) is not "")
              .All(cell => AiTable.Number(cell) is not null);

    /// <summary>
    /// Display uses the current culture, while numeric detection and sort keys use the invariant
    /// culture.
    /// </summary>
    static string Text(object? cell) => AiTable.Text(cell, CultureInfo.CurrentCulture);

    /// <summary>
    /// Sorts numbers as numbers and everything else as text, with blanks last - sorting every
    /// column as text is how ages like 9 and 105 end up out of order.
    /// </summary>
    static object SortKey(IReadOnlyList<object> row, int column)
    {
        // Rows shorter than the header count as blank in the missing columns.
        var cell = column < row.Count ? row[column] : null;
        // Blank text becomes null so empty strings group with missing cells instead of sorting as
        // text.
        return AiTable.Number(cell) is double number ? number : AiTable.Text(cell, CultureInfo.InvariantCulture) is { Length: > 0 } text ? text : null;
    }

    async Task Copy()
    {
        await ClipboardService.SetTextAsync(Table.ToTsv());
        _copied = true;
        // Without this render the check mark would not show until the handler finishes, after the
        // delay.
        StateHasChanged();

        // Let the check mark show before it goes back to offering the copy chip.
        await Task.Delay(1500);
        _copied = false;
        StateHasChanged();
    }

    /// <summary>
    /// Orders raw cell values directly, so numbers and text each sort on their own terms
    /// instead of on a display string.
    /// </summary>
    sealed class CellComparer : IComparer<object>
    {
        /// <summary>
        /// Nulls sort after every value and numbers before text, so ascending order runs numbers,
        /// then text, then blanks.
        /// </summary>
        public int Compare(object? left, object? right)
        {
            if (left == null) return right == null ? 0 : 1;
            if (right == null) return -1;

            return (left, right) switch
            {
                (double a, double b) => a.CompareTo(b),
                (_, double) => 1,
                (double, _) => -1,
                _ => string.Compare(left.ToString(), right.ToString(), StringComparison.CurrentCultureIgnoreCase),
            };
        }

        public static readonly CellComparer Instance = new();
    }
}
