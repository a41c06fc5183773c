using System.Globalization;
using Zalralix.Helpers;
using Zalralix.Services.Open;

namespace Zalralix.Components.Open;

/// <summary>
/// Names, icons, sizes, dates, filtering and sorting of what the open dialog lists.
/// </summary>
public static class OpenDialogFormat
{
    static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "Image", [".jpg"] = "Image", [".jpeg"] = "Image", [".bmp"] = "Image", [".tif"] = "Image",
        [".tiff"] = "Image", [".webp"] = "Image", [".zip"] = "Archive", [".csv"] = "CSV file", [".txt"] = "Text file",
        [".json"] = "JSON file", [".xml"] = "XML file", [".xlsx"] = "Excel workbook", [".pdf"] = "PDF document",
    };

    /// <summary>The last part of a path; a drive or share root keeps its whole name.</summary>
    public static string NameOf(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>The (untranslated) kind of a file by its extension; null when unknown.</summary>
    public static string? Kind(string extension) => Kinds.GetValueOrDefault(extension);

    public static string Icon(FileEntry entry) => entry.Kind switch
    {
        EntryKind.Share => "server",
        EntryKind.Folder => entry.Dataset is not null ? "layers" : "folder",
        _ => IconForExtension(entry.Extension),
    };

    public static string IconForExtension(string extension) => Kind(extension) switch
    {
        "Image" => "file-image",
        "Archive" => "file-archive",
        "CSV file" or "Excel workbook" => "file-spreadsheet",
        "JSON file" or "XML file" => "file-code",
        _ => "file",
    };

    public static string PlaceIcon(PlaceKind kind) => kind switch
    {
        PlaceKind.Home => "house",
        PlaceKind.Desktop => "monitor",
        PlaceKind.Documents => "file-text",
        PlaceKind.Downloads => "download",
        PlaceKind.Pictures => "image",
        PlaceKind.Cloud => "cloud",
        PlaceKind.RemovableDrive => "usb",
        PlaceKind.NetworkDrive => "network",
        PlaceKind.OpticalDrive => "disc",
        PlaceKind.NetworkServer => "server",
        PlaceKind.Pinned => "pin",
        PlaceKind.Recent => "clock",
        _ => "hard-drive",
    };

    public static string Size(long? bytes) => bytes is { } value ? ByteFormat.Format(value) : "";

    public static string Modified(DateTime? modified) =>
        modified?.ToString("g", CultureInfo.CurrentCulture) ?? "";

    /// <summary>A case-insensitive match on the name; an empty search matches everything.</summary>
    public static Func<string, bool> NameFilter(string search) =>
        string.IsNullOrWhiteSpace(search)
            ? _ => true
            : name => name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Folders first, then by the column ("name", "kind", "modified" or "size").</summary>
    public static IEnumerable<FileEntry> Sort(IEnumerable<FileEntry> entries, string column, bool descending)
    {
        var folders = entries.OrderByDescending(entry => entry.IsContainer);
        Func<FileEntry, object?> key = column switch
        {
            "kind" => entry => entry.IsContainer ? "" : entry.Extension,
            "modified" => entry => entry.Modified,
            "size" => entry => entry.Size,
            _ => entry => entry.Name,
        };
        var sorted = descending ? folders.ThenByDescending(key) : folders.ThenBy(key);
        return sorted.ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase);
    }
}
