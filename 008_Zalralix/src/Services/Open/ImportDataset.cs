using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.AppearanceElements.Porters.Devices.Idtx;

namespace Zalralix.Services.Open;

/// <summary>A folder that imports whole, as one dataset of the kind its contents name.</summary>
/// <param name="Folder">The folder holding the dataset, which is what Import reads.</param>
/// <param name="EntryPath">The dataset's entry file: the manifest, or the project's Data.csv.</param>
/// <param name="Format">One of the <see cref="ImportDatasets"/> format names.</param>
public sealed record ImportDataset
(
    string Folder,
    string EntryPath,
    string Format
)
{
    /// <summary>The folder's own name.</summary>
    public string Name => Path.GetFileName(Path.TrimEndingDirectorySeparator(Folder));
}

/// <summary>
/// The datasets imported whole: a Specim session with its manifest.xml, and an IDTX lab project
/// with its Data.csv and Images folder.
/// </summary>
public static class ImportDatasets
{
    public const string SpecimFormat = "Specim dataset";
    public const string IdtxFormat = "IDTX lab project";

    const string SpecimManifest = "manifest.xml";
    const string IdtxData = "Data.csv";
    const string IdtxImages = "Images";

    /// <summary>How much of a file is read to recognise it.</summary>
    const int DetectionBytes = 65536;

    /// <summary>How many folders above a file's own folder <see cref="Containing"/> looks for its dataset.</summary>
    const int DatasetDepth = 2;

    /// <summary>The format a folder's own face declares it to be, without reading any file in it.</summary>
    public static string? LooksLikeDataset( string folder )
    {
        try
        {
            // The Specim manifest is checked first, so a folder that qualifies for both formats
            // reads as Specim.
            if ( File.Exists(Path.Combine(folder, SpecimManifest)) )
                return SpecimFormat;

            // An IDTX project needs both Data.csv and the Images folder. Data.csv alone is treated
            // as a plain file.
            return File.Exists(Path.Combine(folder, IdtxData)) &&
                   Directory.Exists(Path.Combine(folder, IdtxImages))
                ? IdtxFormat
                : null;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return null;
        }
    }

    /// <summary>What a folder imports as, validated rather than merely named for the things inside it.</summary>
    public static ImportDataset? Resolve( string folder )
    {
        string manifest = Path.Combine(folder, SpecimManifest);
        // Unlike LooksLikeDataset, this reads the entry file. A manifest with the right name but
        // foreign content falls through to the IDTX check.
        if ( File.Exists(manifest) )
        {
            byte[]? head = Head(manifest);
            if ( head != null && SpecimDataset.LooksLikeManifest(head) )
                return new ImportDataset(folder, manifest, SpecimFormat);
        }

        string data = Path.Combine(folder, IdtxData);
        if ( File.Exists(data) && Directory.Exists(Path.Combine(folder, IdtxImages)) )
        {
            byte[]? head = Head(data);
            if ( head != null && IdtxLabCsvImporter.IsIdtxLabExport(head) )
                return new ImportDataset(folder, data, IdtxFormat);
        }

        return null;
    }

    /// <summary>The dataset a file belongs to, walking up from its folder.</summary>
    /// <remarks>
    /// An IDTX project keeps its images in subfolders of Images, so the dataset can sit a few
    /// levels above the file. The walk is capped, so an unrelated dataset further up stays unrelated.
    /// </remarks>
    public static ImportDataset? Containing( string file )
    {
        string? folder = Path.GetDirectoryName(file);

        // up runs from 0 to DatasetDepth, so three folders are tried in total: the file's own
        // folder and two above it.
        for ( int up = 0; up <= DatasetDepth && !string.IsNullOrEmpty(folder); up++ )
        {
            ImportDataset? dataset = Resolve(folder);
            if ( dataset != null )
                return dataset;

            folder = Path.GetDirectoryName(folder);
        }

        return null;
    }

    /// <summary>
    /// The importable files and dataset folders under a folder, sorted by name within each folder,
    /// marking a dataset rather than descending into it, and skipping hidden entries.
    /// </summary>
    public static FolderExpansion Expand( string folder, Func<string, bool> isImportable, int depth = 3, int limit = 500,
        CancellationToken cancellationToken = default )
    {
        var items = new List<string>();
        bool truncated = false;

        void Walk( string directory, int level )
        {
            if ( truncated )
                return;

            cancellationToken.ThrowIfCancellationRequested();

            IEnumerable<FileSystemInfo> entries;
            try
            {
                // Sorted into a list up front, so the output order is fixed and a failing
                // enumeration is caught here and not midway through the loop.
                entries = new DirectoryInfo(directory).EnumerateFileSystemInfos()
                    .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
            {
                return;
            }

            foreach ( FileSystemInfo entry in entries )
            {
                if ( ( entry.Attributes & ( FileAttributes.Hidden | FileAttributes.System ) ) != 0 ||
                    entry.Name.StartsWith('.') )
                {
                    continue;
                }

                // The limit is checked before adding, so Items never holds more than limit
                // entries. Truncated is set only when another visible entry was still waiting.
                if ( items.Count >= limit )
                {
                    truncated = true;
                    return;
                }

                if ( entry is DirectoryInfo sub )
                {
                    // A dataset folder is added as one item and never descended into, however deep
                    // it is, because its contents import with it.
                    if ( LooksLikeDataset(sub.FullName) != null )
                        items.Add(sub.FullName);
                    else if ( level < depth )
                        Walk(sub.FullName, level + 1);
                }
                else if ( isImportable(entry.Name) )
                {
                    items.Add(entry.FullName);
                }
            }
        }

        Walk(folder, 0);
        return new FolderExpansion(items, truncated);
    }

    /// <summary>The leading bytes of a file, or null where it cannot be read.</summary>
    static byte[]? Head( string path )
    {
        try
        {
            using var stream = File.OpenRead(path);

            // A file shorter than DetectionBytes is read whole. An empty file gives an empty
            // buffer, not null.
            var buffer = new byte[ (int)Math.Min(DetectionBytes, stream.Length) ];
            stream.ReadExactly(buffer);

            return buffer;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return null;
        }
    }
}

/// <param name="Items">Files and dataset folders, each of which Import accepts whole.</param>
/// <param name="Truncated">True when the limit cut the walk short rather than the folder ending.</param>
public sealed record FolderExpansion( IReadOnlyList<string> Items, bool Truncated );
