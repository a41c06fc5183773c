using System.Runtime.Serialization;

namespace Zalralix.ImageLab;

/// <summary>
/// One step of an Image Lab pipeline. A step's public properties are its parameters: they are what a recipe
/// stores, so the members here that describe the step rather than configure it stay out of serialization.
/// </summary>
public abstract class ImageLabStep
{
    /// <summary>The id recipes and the registry know the step by; a project step takes the one the loader assigned.</summary>
    [IgnoreDataMember]
    public virtual string TypeId => Registration?.TypeId ?? StepMetadata.DefaultId(GetType());

    [IgnoreDataMember]
    public virtual string DisplayName => Registration?.DisplayName ?? StepMetadata.DefaultTitle(GetType());

    /// <summary>A Lucide icon name.</summary>
    [IgnoreDataMember]
    public virtual string Icon => Registration?.Icon ?? StepMetadata.DefaultIcon(GetType());

    /// <summary>False where the step cannot run on this platform.</summary>
    [IgnoreDataMember]
    public virtual bool IsSupported => true;

    /// <summary>Identifies this instance within a pipeline; a fresh one for every instance.</summary>
    [IgnoreDataMember]
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>A disabled step stays in the recipe but is skipped when the pipeline runs.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>What the step reads and what it does with its result, from its <see cref="StepLayersAttribute"/>.</summary>
    [IgnoreDataMember]
    public StepLayersAttribute Layers => StepMetadata.LayersOf(GetType());

    /// <summary>The identity the loader assigned a project step; null for a built-in step.</summary>
    [IgnoreDataMember]
    public StepRegistration? Registration { get; private set; }

    public void AssignRegistration(StepRegistration registration) => Registration = registration;

    /// <summary>Runs the step: it reads from and writes into the context and returns nothing.</summary>
    public abstract void Execute(StepContext context);
}

/// <summary>The identity the loader assigns a project step.</summary>
public sealed record StepRegistration(string TypeId, string DisplayName, string Icon, string Category, string? Description = null);

/// <summary>The step API version packages declare as their apiVersion.</summary>
public static class ImageLabSdkVersion
{
    public const int Major = 1;

    public const int Minor = 0;

    public static string Current => $"{Major}.{Minor}";

    /// <summary>A package written against another major version is refused, with the reason in <paramref name="error"/>.</summary>
    public static bool IsCompatible(string? apiVersion, out string? error)
    {
        if (!Version.TryParse(apiVersion is not null && !apiVersion.Contains('.') ? apiVersion + ".0" : apiVersion, out var version))
        {
            error = $"The package names no valid apiVersion (\"{apiVersion}\"); this Zalralix supports step API {Current}.";
            return false;
        }
        error = version.Major == Major
            ? null
            : $"The package was written for step API {apiVersion}; this Zalralix supports step API {Current}.";
        return error is null;
    }
}

/// <summary>A value a step reports. Unreliable marks a value computed from too little data; Decimals is the display precision.</summary>
public sealed record ImageLabMetric(string Id, string Label, double Value, string? Unit = null, bool Unreliable = false, int? Decimals = null);

/// <summary>A distribution a step reports: Counts[i] values fell between Edges[i] and Edges[i + 1].</summary>
public sealed record ImageLabHistogram(string Id, string Label, string Unit, IReadOnlyList<double> Edges, IReadOnlyList<int> Counts);

/// <summary>Polygons in image pixels, drawn over the image in a CSS colour.</summary>
public sealed record ImageLabOverlay(string Label, string CssColor, IReadOnlyList<IReadOnlyList<Jalsavo.SolneLia.Entities.PointInt>> Polygons);
