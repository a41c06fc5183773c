namespace Zalralix.Services.Open;

/// <summary>
/// How an item being imported is classified.
/// </summary>
public enum ImportItemKind
{
    File,
    Dataset,
    PartOfDataset,
    Folder,
    Unsupported,

    /// <summary>A zip archive whose files are imported.</summary>
    Archive
}
