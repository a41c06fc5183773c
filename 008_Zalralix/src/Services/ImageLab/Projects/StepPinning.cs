namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// Which user package a recipe's step came from: project, package, version and the hash of its
/// sources, with the sources themselves when the recipe embedded them.
/// </summary>
public sealed record StepPinning(string Project, string Package, string Version, string Hash,
    IReadOnlyDictionary<string, string>? Sources)
{
    public bool HasSources => Sources is { Count: > 0 };
}
