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

/// <summary>
/// Compiles the C# sources of a user package (Image Lab steps, porters) with Roslyn against the
/// running framework, the SDK assemblies and the package's own libraries, into a collectible context.
/// </summary>
public sealed class StepPackageCompiler
{
    /// <summary>The usings a package's sources get without writing them, as an SDK project's implicit usings.</summary>
    private const string ImplicitUsings = "global using System; global using System.Collections.Generic; global using System.IO; "
        + "global using System.Linq; global using System.Net.Http; global using System.Threading; global using System.Threading.Tasks;";

    private readonly Assembly[] _sdk;
    private readonly string _kind;

    /// <summary>The Image Lab step compiler.</summary>
    public StepPackageCompiler() : this([typeof(Zalralix.ImageLab.ImageLabStep).Assembly], "Step") { }

    /// <param name="sdk">Assemblies the sources are written against.</param>
    /// <param name="kind">What a package is called in names and messages ("Step", "Porter").</param>
    public StepPackageCompiler(Assembly[] sdk, string kind)
    {
        _sdk = sdk;
        _kind = kind;
    }

    /// <summary>Compiles the source files of a project with the libraries in its lib folder.</summary>
    public StepPackageBuild Build(string id, IEnumerable<string> sourceFiles, IEnumerable<string> libraries)
    {
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<StepDiagnostic>();
        foreach (var file in sourceFiles)
        {
            try
            {
                sources[file] = File.ReadAllText(file);
            }
            catch (IOException exception)
            {
                diagnostics.Add(StepDiagnostic.Error(file, exception.Message));
            }
        }
        return Compile(id, sources, libraries?.ToList() ?? [], diagnostics);
    }

    /// <summary>Compiles sources kept as text (file name to source), such as those a recipe embedded.</summary>
    public StepPackageBuild BuildSources(string package, IReadOnlyDictionary<string, string> sources) =>
        Compile(package, sources, [], []);

    /// <summary>A SHA-256 over the sources in name order, so the same sources give the same hash.</summary>
    public static string HashSources(IReadOnlyDictionary<string, string> sources)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var text = string.Join("\n", sources.OrderBy(pair => Path.GetFileName(pair.Key), StringComparer.Ordinal)
            .Select(pair => Path.GetFileName(pair.Key) + "\n" + pair.Value));
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    private StepPackageBuild Compile(string id, IReadOnlyDictionary<string, string> sources, IReadOnlyList<string> libraries,
        List<StepDiagnostic> diagnostics)
    {
        var hash = HashSources(sources);
        if (sources.Count == 0)
        {
            diagnostics.Add(StepDiagnostic.Error(id, $"The {_kind.ToLowerInvariant()} project has no C# source files."));
            return new StepPackageBuild(null, null, diagnostics, hash);
        }

        var parse = new Microsoft.CodeAnalysis.CSharp.CSharpParseOptions(Microsoft.CodeAnalysis.CSharp.LanguageVersion.Latest);
        var trees = sources.Select(pair => Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(pair.Value, parse, pair.Key,
            System.Text.Encoding.UTF8)).Append(Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(ImplicitUsings, parse)).ToList();
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(
            $"{_kind}.{id}.{hash[..8]}",
            trees,
            References(libraries),
            new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                nullableContextOptions: NullableContextOptions.Enable, optimizationLevel: OptimizationLevel.Release));

        using var image = new MemoryStream();
        var emitted = compilation.Emit(image);
        foreach (var diagnostic in emitted.Diagnostics.Where(diagnostic => diagnostic.Severity >= DiagnosticSeverity.Warning))
        {
            var span = diagnostic.Location.GetLineSpan();
            diagnostics.Add(new StepDiagnostic(span.Path ?? id, span.StartLinePosition.Line + 1, span.StartLinePosition.Character + 1,
                $"{diagnostic.Id}: {diagnostic.GetMessage()}", diagnostic.Severity == DiagnosticSeverity.Error));
        }
        if (!emitted.Success)
        {
            return new StepPackageBuild(null, null, diagnostics, hash);
        }

        var context = new StepPackageLoadContext($"{_kind}:{id}");
        foreach (var library in libraries)
        {
            context.AddDependency(Path.GetFileNameWithoutExtension(library), File.ReadAllBytes(library));
        }
        image.Position = 0;
        return new StepPackageBuild(context.LoadFromStream(image), context, diagnostics, hash);
    }

    private IEnumerable<MetadataReference> References(IReadOnlyList<string> libraries)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string platform)
        {
            paths.UnionWith(platform.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        }
        foreach (var assembly in _sdk)
        {
            if (!string.IsNullOrEmpty(assembly.Location))
            {
                paths.Add(assembly.Location);
            }
            foreach (var referenced in assembly.GetReferencedAssemblies())
            {
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate =>
                    !candidate.IsDynamic && candidate.GetName().Name == referenced.Name);
                if (loaded is { Location.Length: > 0 })
                {
                    paths.Add(loaded.Location);
                }
            }
        }
        paths.UnionWith(libraries);
        return paths.Where(File.Exists).Select(path => MetadataReference.CreateFromFile(path));
    }
}
