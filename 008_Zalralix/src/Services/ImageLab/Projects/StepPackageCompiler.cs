using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// One diagnostic reported while building a user step package.
/// </summary>
public sealed record StepDiagnostic(string File, int Line, int Column, string Message, bool IsError)
{
    /// <summary>
    /// Errors without a position carry line 0, so Location shows only the file name for them.
    /// </summary>
    public static StepDiagnostic Error(string file, string message) => new(file, 0, 0, message, true);

    /// <summary><c>Foo.cs(12,5)</c>, or just the file name when there is no line.</summary>
    public string Location => Line <= 0 ? System.IO.Path.GetFileName(File) : $"{System.IO.Path.GetFileName(File)}({Line},{Column})";
}

/// <summary>
/// Collectible load context for a user package's method images: its compiled assembly, and every dependency
/// the user project resolved (passed in at host build time).
/// </summary>
public sealed class StepPackageLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Keys are simple assembly names compared case-insensitively, so a later AddDependency with
    /// the same name replaces the earlier image.
    /// </summary>
    private readonly Dictionary<string, byte[]> _dependencies = new(StringComparer.OrdinalIgnoreCase);

    public StepPackageLoadContext(string name) : base(name, isCollectible: true) { }

    public void AddDependency(string simpleName, byte[] image) => _dependencies[simpleName] = image;

    /// <summary>
    /// Returning null defers to the default context, so shared assemblies such as the host's step
    /// types stay single, and type identity across contexts holds.
    /// </summary>
    protected override System.Reflection.Assembly? Load(AssemblyName assemblyName)
    {
        // Only known dependencies are loaded here; everything else is left default.
        if (assemblyName.Name is { } name && _dependencies.TryGetValue(name, out var image))
            return LoadFromStream(new MemoryStream(image));
        return null;
    }
}

/// <summary>
/// Result of building one user project source: the compiled assembly, the collectible
/// context it lives in, and every diagnostic.
/// </summary>
public sealed record StepPackageBuild(
    Assembly? Assembly,
    StepPackageLoadContext? LoadContext,
    IReadOnlyList<StepDiagnostic> Diagnostics,
    string SourceHash)
{
    public bool Succeeded => Assembly is not null;

    public IEnumerable<StepDiagnostic> Errors => Diagnostics.Where(diagnostic => diagnostic.IsError);
}
