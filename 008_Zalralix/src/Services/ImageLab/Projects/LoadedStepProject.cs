using System.Text.Json;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// A step project folder that has been discovered on disk. Owns zero or more
/// <see cref="LoadedStepPackage"/> instances.
/// </summary>
public sealed class LoadedStepProject
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    public required bool Enabled { get; init; }
    public StepProjectManifest Manifest { get; init; }
    public List<LoadedStepPackage> Packages { get; } = new();
    public List<StepDiagnostic> Diagnostics { get; } = new();
    public List<string> RecipeFiles { get; } = new();
    public List<string> ImageFiles { get; } = new();

    /// <summary>What of the project waits for the user's approval; null once all of it is allowed.</summary>
    public Zalralix.Services.CodeTrust.CodeReview? PendingReview { get; set; }

    /// <summary>
    /// Counts steps across every compiled package, so a project whose builds all failed or found
    /// nothing reports zero.
    /// </summary>
    public int StepCount => Packages.Sum(package => package.Steps.Count);
    /// <summary>
    /// The project reports errors if its own diagnostics or any single package has an error.
    /// </summary>
    public bool HasErrors => Diagnostics.Any(diagnostic => diagnostic.IsError) || Packages.Any(package => package.HasErrors);
}
