namespace Zalralix.Services.Open;

/// <summary>A place the user can go to, with its free and total space where known.</summary>
public sealed record Place(
    string Path,
    string Name,
    PlaceKind Kind,
    string? Detail = null,
    long? FreeBytes = null,
    long? TotalBytes = null);

/// <summary>
/// One entry in a folder listing.
/// </summary>
public sealed record FileEntry(
    string Path,
    string Name,
    EntryKind Kind,
    long? Size,
    DateTime? Modified,
    bool Hidden,
    bool CloudOnly,
    string? Dataset = null)
{
    /// <summary>Extension including the dot, lower-cased. Empty for anything that isn't a file, and for extensionless files.</summary>
    public string Extension => Kind == EntryKind.File
        ? System.IO.Path.GetExtension(Name).ToLowerInvariant()
        : "";

    /// <summary>
    /// Folders and shares both hold entries that can be listed, so anything browsable counts as a
    /// container and every other kind does not.
    /// </summary>
    public bool IsContainer => Kind is EntryKind.Folder or EntryKind.Share;
}

/// <summary>
/// The result of listing one folder. Carries what went wrong, so that each kind of failure
/// can get its own message.
/// </summary>
public sealed record FolderListing(
    string Path,
    IReadOnlyList<FileEntry> Entries,
    ListingProblem Problem = ListingProblem.None,
    string? Message = null)
{
    /// <summary>
    /// A failed listing always has an empty, non-null entry list, so callers can enumerate entries
    /// without a null check and must read Problem to tell failure from an empty folder.
    /// </summary>
    public static FolderListing Failed(string path, ListingProblem problem, string? message = null)
        => new(path, Array.Empty<FileEntry>(), problem, message);
}
