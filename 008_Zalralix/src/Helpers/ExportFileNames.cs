namespace Zalralix.Helpers;

using System.Text.RegularExpressions;

/// <summary>The file name a table is exported under by default: the table's name without a trailing extension, followed by the export's own. A name that is nothing but an extension is kept whole, and an empty one becomes "export".</summary>
public static partial class ExportFileNames
{
    public static string Default(string tableName, string extension)
    {
        string name = (tableName ?? "").Trim();
        // Only 1 to 5 characters starting with a letter count as an extension: "Run.2024" keeps
        // its digits, "Table.xlsx" becomes "Table".
        string stem = TrailingExtension().Replace(name, "");

        if (stem.Trim().Length == 0)
        {
            // ".csv" strips to nothing and stays ".csv", giving ".csv.csv".
            stem = name.Length > 0 ? name : "export";
        }

        // The extension may be given with or without its dot.
        return stem + "." + extension.TrimStart('.');
    }

    [GeneratedRegex(@"\.[A-Za-z][A-Za-z0-9]{0,4}$")]
    private static partial Regex TrailingExtension();
}
