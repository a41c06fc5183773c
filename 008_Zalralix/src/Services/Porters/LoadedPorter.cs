/*
 * Reads a porter project's porter.json into PorterManifest and holds the outcome of building a
 * project in LoadedPorter. PorterManifest.Read returns either a manifest or a reason, and
 * LoadedPorter keeps that reason in ManifestError beside the build diagnostics and the importers
 * and exporters found. Id, Title, the file list and Succeeded are all derived from those fields.
 * Manifests are read and written with StepManifestReader's options.
 */
using System.Text.Json;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Porters;

/// <summary>A porter project's <c>porter.json</c>.</summary>
public sealed class PorterManifest
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Version { get; set; }
    public string? ApiVersion { get; set; }
    public List<string> Extensions { get; set; } = [];

    /// <summary>The manifest, or null with the reason in <paramref name="error"/>.</summary>
    public static PorterManifest? Read(string path, out string? error)
    {
        error = null;
        if (!File.Exists(path))
        {
            error = "porter.json is missing.";
            return null;
        }
        var manifest = StepManifestReader.Read<PorterManifest>(path, out error);
        if (manifest is null)
        {
            // A null manifest that came without a reason from the reader is reported as empty, so
            // a null result always comes with an error.
            error ??= "porter.json is empty.";
        }
        return manifest;
    }

    /// <summary>
    /// Writes with the same options the reader uses.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, StepManifestReader.Options);
}

/// <summary>One porter project as built: its importers and exporters, or why it did not build.</summary>
public sealed class LoadedPorter
{
    public required string Folder { get; init; }
    public PorterManifest? Manifest { get; init; }
    public string? ManifestError { get; init; }
    public IReadOnlyList<StepDiagnostic> Diagnostics { get; init; } = [];
    public IReadOnlyList<PorterImporter> Importers { get; init; } = [];
    public IReadOnlyList<PorterJobExporter> Exporters { get; init; } = [];
    public IReadOnlyList<PorterTableExporter> TableExporters { get; init; } = [];
    public string SourceHash { get; init; } = "";
    public StepPackageLoadContext? LoadContext { get; init; }
    /// <summary>
    /// Set to local time when the object is created, unless given.
    /// </summary>
    public DateTime BuiltAt { get; init; } = DateTime.Now;

    /// <summary>The project's files relative to <see cref="Folder"/>, without build output.</summary>
    public IReadOnlyList<string> Files => !Directory.Exists(Folder) ? [] : Directory
        .EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(Folder, file))
        .Where(file => !file.StartsWith("bin" + Path.DirectorySeparatorChar) && !file.StartsWith("obj" + Path.DirectorySeparatorChar))
        .Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Falls back to the folder's last segment when there is no manifest or it has no id; e.g. a
    /// folder named csv-import without a manifest has Id csv-import.
    /// </summary>
    public string Id => Manifest?.Id ?? Path.GetFileName(Folder);
    public string Title => Manifest?.Title ?? Path.GetFileName(Folder);
    /// <summary>
    /// All three must hold: a manifest read without error, no error diagnostic, and at least one
    /// importer, job exporter or table exporter; a project that builds cleanly but exposes none of
    /// them counts as failed.
    /// </summary>
    public bool Succeeded => ManifestError is null && !Diagnostics.Any(diagnostic => diagnostic.IsError)
                             && (Importers.Count > 0 || Exporters.Count > 0 || TableExporters.Count > 0);
}
