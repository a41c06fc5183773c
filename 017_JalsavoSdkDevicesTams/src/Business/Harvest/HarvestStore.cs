/*
 * Maps an instrument serial and a meas_id to folders under Root, and reads and writes the harvest
 * files there. The .rae files go in Root/serial. Each measurement's bundle.json, downloaded files
 * and exported.json go in Root/serial/.store/measId. Every path passes its serial and meas_id
 * through Checked, so an id that fails IsValidId throws ArgumentException before any file is
 * touched.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The harvest folder of one devices data directory: per instrument serial, the exported .rae
/// files, and below <c>.store</c> the rows, files and export marker of each measurement.
/// </summary>
public sealed partial class HarvestStore
{
    private const string StoreFolder = ".store";
    private const string BundleFile = "bundle.json";
    private const string FilesFolder = "files";
    private const string ExportedFile = "exported.json";

    public HarvestStore(string root)
    {
        Root = root;
    }

    public string Root { get; }

    /// <summary>
    /// A meas_id names a folder, so only letters, digits, '.', '_' and '-' pass, and never "..".
    /// </summary>
    public static bool IsValidId(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 200 && !id.Contains("..", StringComparison.Ordinal) && IdPattern().IsMatch(id);

    /// <summary>Where the .rae files of an instrument are written.</summary>
    public string RaeDirectory(string serial) => Path.Combine(Root, Checked(serial));

    public string? ReadBundleJson(string serial, string measId)
    {
        var path = Path.Combine(MeasurementDirectory(serial, measId), BundleFile);
        // Gives null when the rows were never written for this measurement.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public async Task WriteBundleJsonAsync(string serial, string measId, string bundleJson, CancellationToken cancellationToken)
    {
        var directory = MeasurementDirectory(serial, measId);
        // The measurement folder is created on the first write, so callers need no setup step.
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, BundleFile), bundleJson, cancellationToken);
    }

    public async Task WriteFileAsync(string serial, string measId, string fileName, byte[] data, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(MeasurementDirectory(serial, measId), FilesFolder);
        Directory.CreateDirectory(directory);
        // Only the file-name part of the given name is used, so a name with directory parts stays
        // inside the files folder.
        await File.WriteAllBytesAsync(Path.Combine(directory, Path.GetFileName(fileName)), data, cancellationToken);
    }

    /// <summary>
    /// The held files of the measurement that its completed level includes.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, byte[]>> ReadHeldFilesAsync(
        string serial, HarvestCompletion completion, CancellationToken cancellationToken)
    {
        // The manifest lists the files and the completion's level decides which of them are
        // wanted. Files that are wanted but not on disk are left out without an error.
        var directory = Path.Combine(MeasurementDirectory(serial, completion.Manifest.MeasId), FilesFolder);
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in completion.Manifest.Files.Where(file => completion.Level.Includes(file.Name)))
        {
            var path = Path.Combine(directory, Path.GetFileName(file.Name));
            if (File.Exists(path))
            {
                // Files are keyed by the manifest's name, compared ignoring case.
                files[file.Name] = await File.ReadAllBytesAsync(path, cancellationToken);
            }
        }

        return files;
    }

    public async Task MarkExportedAsync(string serial, string measId, HarvestLevel level, CancellationToken cancellationToken)
    {
        var directory = MeasurementDirectory(serial, measId);
        Directory.CreateDirectory(directory);
        // Stores the level by its enum name, for example {"level":"Full"}, which ExportedLevel
        // parses back.
        await File.WriteAllTextAsync(Path.Combine(directory, ExportedFile), JsonSerializer.Serialize(new { level = level.ToString() }), cancellationToken);
    }

    /// <summary>The level a measurement was exported at; null when it never was.</summary>
    public HarvestLevel? ExportedLevel(string serial, string measId)
    {
        var path = Path.Combine(MeasurementDirectory(serial, measId), ExportedFile);
        if (!File.Exists(path))
        {
            return null;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // A missing "level" property, or a value Enum.TryParse does not accept, gives null, the
        // same as a missing file.
        return document.RootElement.TryGetProperty("level", out var level) && Enum.TryParse<HarvestLevel>(level.GetString(), out var parsed)
            ? parsed
            : null;
    }

    private string MeasurementDirectory(string serial, string measId)
        => Path.Combine(Root, Checked(serial), StoreFolder, Checked(measId));

    /// <summary>
    /// Throws rather than altering the id, so a bad id never becomes part of a path.
    /// </summary>
    private static string Checked(string id)
        => IsValidId(id) ? id : throw new ArgumentException($"\"{id}\" is not a valid identifier.");

    /// <summary>
    /// An id must start with a letter or digit, so "." and ".." never match. IsValidId's ".." check
    /// also refuses ids such as "a..b".
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex IdPattern();
}
