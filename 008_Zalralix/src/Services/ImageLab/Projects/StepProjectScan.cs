namespace Zalralix.Services.ImageLab.Projects;

/// <summary>The manifest chain and source inventory found for one project folder.</summary>
public sealed record StepProjectScan(
    string Name,
    StepProjectManifest? Manifest,
    IReadOnlyList<ScannedPackage> Packages,
    IReadOnlyList<string> RecipeFiles,
    IReadOnlyList<string> ImageFiles,
    IReadOnlyList<StepDiagnostic> Diagnostics);

/// <summary>One package folder (<c>step.json</c> + <c>*.cs</c> + <c>*.dll</c>).</summary>
public sealed record ScannedPackage(
    string FolderPath,
    StepPackageManifest? Manifest,
    IReadOnlyList<string> SourceFiles,
    IReadOnlyList<string> AssemblyFiles,
    IReadOnlyList<StepDiagnostic> Diagnostics);
