namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// Inventories a project folder: its manifest chain, packages, recipes and images.
/// Discovery is by manifest file, not by folder name, so packages compose under the
/// project folder or under nested package folders alike.
/// Dot-folders are never traversed.
/// </summary>
public sealed class StepProjectScanner
{
    /// <summary>A recipe file — a JSON document.</summary>
    public const string RecipeExtension = ".imagerecipe.json";

    /// <summary>Whether a folder of this name is one the scanner does not read: a dot-folder or a build folder.</summary>
    public static bool IsSkippedFolder(string name) => name.StartsWith('.') || IgnoredFolders.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static readonly string[] IgnoredFolders = ["bin", "obj", ".git", ".vs", ".idea", "node_modules", "packages"];

    private static readonly string[] ImageExtensions =
    [
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"
    ];

    public StepProjectScan Scan(string projectPath)
    {
        var diagnostics = new List<StepDiagnostic>();
        if (!Directory.Exists(projectPath))
        {
            // A missing folder still returns a scan, with empty lists and a single error.
            return new StepProjectScan(
                Path.GetFileName(projectPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                null, [], [], [],
                [StepDiagnostic.Error(projectPath, "The project directory does not exist.")]);
        }

        StepProjectManifest? manifest = null;
        var manifestPath = Path.Combine(projectPath, "project.json");
        if (File.Exists(manifestPath))
        {
            // A malformed manifest yields a diagnostic rather than failing the scan; the project
            // name then falls back to the folder name.
            manifest = StepManifestReader.Read<StepProjectManifest>(manifestPath, out var problem);
            if (problem is not null) diagnostics.Add(StepDiagnostic.Error(manifestPath, problem));
        }

        var packageFolders = new List<string>();
        CollectPackageFolders(projectPath, packageFolders);
        // Sorted case-insensitively so the package order is stable across file systems;
        // ReadPackage receives the full unsorted list since it only tests membership.
        var packages = packageFolders
            .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .Select(folder => ReadPackage(folder, packageFolders))
            .ToList();

        // The folder name is used when the manifest is absent or its name is blank; trailing
        // separators are trimmed first, because GetFileName("C:\\proj\\") returns an empty string.
        var name = string.IsNullOrWhiteSpace(manifest?.Name)
            ? Path.GetFileName(projectPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : manifest!.Name!.Trim();

        return new StepProjectScan(
            name,
            manifest,
            packages,
            FindFiles(projectPath, IsRecipeFile),
            FindFiles(projectPath, IsImageFile),
            diagnostics);
    }

    private static ScannedPackage ReadPackage(string folder, IReadOnlyList<string> allPackageFolders)
    {
        var diagnostics = new List<StepDiagnostic>();
        var stepJson = Path.Combine(folder, "step.json");
        var manifest = StepManifestReader.Read<StepPackageManifest>(stepJson, out var problem);
        if (problem is not null) diagnostics.Add(StepDiagnostic.Error(stepJson, problem));

        // Sources and assemblies are this package's own — ignored folders and
        // dot-folders excluded, and packages nested beneath it own theirs.
        var nestedPackages = allPackageFolders.Where(other => !PathEquals(other, folder) && IsInside(other, folder)).ToList();
        var sources = new List<string>();
        var assemblies = new List<string>();
        CollectPackageFiles(folder, nestedPackages, sources, assemblies);
        return new ScannedPackage(folder, manifest, sources, assemblies, diagnostics);
    }

    /// <summary>A folder with a `step.json` is a package; the search goes on
    /// beneath it, since packages may nest inside other packages.</summary>
    private static void CollectPackageFolders(string folder, List<string> found)
    {
        // A package folder is still descended into, so nested packages are found and listed after
        // their parents in discovery order.
        if (File.Exists(Path.Combine(folder, "step.json")))
        {
            found.Add(folder);
        }

        foreach (var child in EnumerateFolders(folder))
            CollectPackageFolders(child, found);
    }

    private static void CollectPackageFiles(string folder, IReadOnlyList<string> nestedPackages, List<string> sources, List<string> assemblies)
    {
        sources.AddRange(SafeFiles(folder, "*.cs"));
        assemblies.AddRange(SafeFiles(folder, "*.dll"));

        foreach (var child in EnumerateFolders(folder))
        {
            // A child that is a nested package, or holds one deeper down, is skipped whole; files
            // beside the nested package in that subtree are therefore not collected for this
            // package either.
            if (nestedPackages.Any(nested => PathEquals(nested, child) || IsInside(nested, child)))
                continue; // Other packages own their own files.
            CollectPackageFiles(child, nestedPackages, sources, assemblies);
        }
    }

    /// <summary>Every file under the project matching a predicate, skipping
    /// dot-folders and the folders in <see cref="IgnoredFolders"/>.</summary>
    private static IReadOnlyList<string> FindFiles(string root, Func<string, bool> predicate)
    {
        var found = new List<string>();
        void Walk(string folder)
        {
            found.AddRange(SafeFiles(folder, "*").Where(predicate));
            foreach (var child in EnumerateFolders(folder))
                Walk(child);
        }

        Walk(root);
        return found;
    }

    private static IEnumerable<string> EnumerateFolders(string folder)
    {
        IEnumerable<string> children;
        try
        {
            // EnumerateDirectories can throw on a missing or denied folder; the walk then treats
            // it as having no children.
            children = Directory.EnumerateDirectories(folder);
        }
        catch (Exception)
        {
            yield break;
        }

        foreach (var child in children)
        {
            var name = Path.GetFileName(child);
            if (name.StartsWith('.')) continue;                              // Dot-folders are ignored.
            // Compared case-insensitively, so "Bin" and "OBJ" are skipped as well.
            if (IgnoredFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            yield return child;
        }
    }

    private static IEnumerable<string> SafeFiles(string folder, string pattern)
    {
        // ToList forces enumeration here, so access errors raised while iterating are caught too;
        // an unreadable folder contributes no files.
        try { return Directory.EnumerateFiles(folder, pattern).ToList(); }
        catch (Exception) { return []; }
    }

    /// <summary>True for a recipe file (<c>.imagerecipe.json</c>).</summary>
    private static bool IsRecipeFile(string path)
        => path.EndsWith(RecipeExtension, StringComparison.OrdinalIgnoreCase);

    private static bool IsImageFile(string path)
        => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static bool PathEquals(string left, string right)
        => string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    private static bool IsInside(string candidate, string folder)
    {
        var c = Normalize(candidate);
        var f = Normalize(folder);
        // The separator is appended so that a sibling such as "step2" is not taken as inside
        // "step"; a folder is never inside itself, which is why callers check PathEquals
        // separately.
        return c.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
