/*
 * Holds one compiled step package: identity and source data fixed at creation, plus compile
 * results (steps, diagnostics, hash, load context) from which error state, title and version are
 * derived.
 */
using System.Text.Json;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// One step package compiled at a particular point in time.
/// </summary>
public sealed class LoadedStepPackage
{
    public required string FolderPath { get; init; }
    public required string ProjectPath { get; init; }
    public required string ProjectName { get; init; }
    public required StepPackageManifest Manifest { get; init; }
    public required string Id { get; init; }
    public required IReadOnlyList<string> SourceFiles { get; init; }

    public IReadOnlyList<string> AssemblyFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Get-only, so callers fill this list in place.
    /// </summary>
    public List<LoadedStepType> Steps { get; } = new();
    public IReadOnlyList<StepDiagnostic> Diagnostics { get; set; } = Array.Empty<StepDiagnostic>();
    public string SourceHash { get; set; } = "";
    public StepPackageLoadContext? LoadContext { get; set; }

    /// <summary>
    /// Any error diagnostic makes this true; an empty list gives false.
    /// </summary>
    public bool HasErrors => Diagnostics.Any(diagnostic => diagnostic.IsError);
    /// <summary>
    /// Falls back to Id when the manifest has no title.
    /// </summary>
    public string Title => Manifest.Title ?? Id;
    public string DisplayVersion => Manifest.Version ?? "0.0";
}
