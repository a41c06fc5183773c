namespace Zalralix.Services;

/// <summary>
/// Where a grid's cells sit in the image and what each is called.
/// </summary>
public enum GridNaming
{
    /// <summary>Rows down, columns across.</summary>
    RowLetterColumnNumber,

    /// <summary>Columns across, rows down.</summary>
    ColumnLetterRowNumber,

    /// <summary>Across then down, from one.</summary>
    Sequential
}
