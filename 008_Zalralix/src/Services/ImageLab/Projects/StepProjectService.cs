using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Zalralix.ImageLab;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// Owns the Image Lab step projects set up by the user: scanning the registered folders for
/// packages, compiling their sources, exposing the steps they contribute to the step registry,
/// and watching the folders for file changes so the steps can be reloaded without restarting
/// the application.
/// </summary>
public sealed partial class StepProjectService : IDisposable
{
    private readonly StepProjectStore store;
    private readonly StepPackageCompiler compiler;
    private readonly StepProjectScanner scanner;
    private readonly ImageLabStepRegistry registry;
    /// <summary>Prefix of the step type ids coming from projects, kept apart from the embedded steps.</summary>
    public const string TypeIdPrefix = "ext";
    /// <summary>Category of a project with a single package.</summary>
    public const string DefaultCategory = "Project steps";
    private const int DebounceMilliseconds = 400;

    private readonly SemaphoreSlim _reloadLock = new(1, 1);
    /// <summary>Debounces the file watchers; see <see cref="DebounceMilliseconds"/>.</summary>
    private Timer? _debounce;

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly ConcurrentDictionary<string, StepPackageBuild> _embeddedBuilds = new();
    private readonly Lock _watcherLock = new();
    private List<LoadedStepProject> _projects = new();

    /// <summary>The persisted project settings.</summary>
    public StepProjectSettings Settings { get; private set; } = new();
    /// <summary>The loaded projects, including the ones that failed to build.</summary>
    public IReadOnlyList<LoadedStepProject> Projects => _projects;
    /// <summary>True once the persisted projects have been loaded at least once.</summary>
    public bool Initialized { get; private set; }
    /// <summary>True while projects are being (re)loaded and compiled.</summary>
    public bool IsCompiling { get; private set; }
    /// <summary>Name of the folder whose package is being compiled right now, when there is one.</summary>
    public string? CompilingPackage { get; private set; }

    /// <summary>Raised when the set of loaded steps changed.</summary>
    public event Action? Changed;
    /// <summary>Raised when <see cref="IsCompiling"/> or <see cref="CompilingPackage"/> changed.</summary>
    public event Action? CompilingChanged;

    public StepProjectService(
        StepProjectStore store, StepPackageCompiler compiler, StepProjectScanner scanner,
        ImageLabStepRegistry registry)
    {
        this.store = store;
        this.compiler = compiler;
        this.scanner = scanner;
        this.registry = registry;
        registry.EmbeddedStepFactory = CreateFromEmbedded;
        registry.DriftReporter = DescribeDrift;
        registry.ProjectStepsLoader = Initialize;
    }

    /// <summary>
    /// Loads the persisted projects and compiles their steps, once.
    /// </summary>
    public async Task Initialize()
    {
        if (Initialized) return;
        Initialized = true;
        Settings = store.Load();
        await Reload();
    }

    /// <summary>
    /// Registers a folder as an Image Lab project and reloads the steps.
    /// </summary>
    public async Task AddProject(string path)
    {
        var full = Path.GetFullPath(path);
        if (Settings.Projects.Any(project => PathEquals(project.Path, full))) return;
        Settings.Projects.Add(new StepProjectEntry { Path = full });
        store.Save(Settings);
        await Reload();
    }

    /// <summary>
    /// Forgets a project folder and reloads the steps. Its files are not deleted.
    /// </summary>
    public async Task RemoveProject(string path)
    {
        Settings.Projects.RemoveAll(project => PathEquals(project.Path, path));
        store.Save(Settings);
        await Reload();
    }

    /// <summary>
    /// Enables or disables a project without forgetting it.
    /// </summary>
    public async Task SetProjectEnabled(string path, bool enabled)
    {
        var project = Settings.Projects.FirstOrDefault(project => PathEquals(project.Path, path));
        if (project is null || project.Enabled == enabled) return;
        project.Enabled = enabled;
        store.Save(Settings);
        await Reload();
    }

    /// <summary>
    /// Turns the file watchers on or off.
    /// </summary>
    public async Task SetAutoReload(bool autoReload)
    {
        if (Settings.AutoReload == autoReload) return;
        Settings.AutoReload = autoReload;
        store.Save(Settings);
        RestartWatchers();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Re-scans and recompiles all enabled projects, and feeds the resulting steps to the
    /// registry. Packages that fail to build are reported but never disable the others.
    /// </summary>
    public async Task Reload()
    {
        SetCompiling(true);
        await _reloadLock.WaitAsync();
        try
        {
            var previous = _projects;

            var built = await Task.Run(BuildAll);

            _projects = built;
            registry.SetProjectSteps(built
                .SelectMany(project => project.Packages)
                .SelectMany(package => package.Steps)
                .Select(step => new ImageLabStepRegistry.StepType(
                    step.Registration.TypeId, step.Registration.DisplayName, step.Registration.Icon,
                    step.Registration.Category, step.Create))
                .ToList());

            UnloadPackages(previous);
            RestartWatchers();
        }
        finally
        {
            _reloadLock.Release();
            SetCompiling(false);
        }

        Changed?.Invoke();
    }

    private List<LoadedStepProject> BuildAll()
    {
        var results = new List<LoadedStepProject>();

        foreach (var entry in Settings.Projects.ToList())
        {
            var scan = scanner.Scan(entry.Path);
            var loaded = new LoadedStepProject
            {
                Path = entry.Path,
                Name = scan.Name,
                Slug = Slug(scan.Name),
                Enabled = entry.Enabled,
                Manifest = scan.Manifest
            };
            loaded.Diagnostics.AddRange(scan.Diagnostics);
            loaded.RecipeFiles.AddRange(scan.RecipeFiles);
            loaded.ImageFiles.AddRange(scan.ImageFiles);
            results.Add(loaded);

            if (!entry.Enabled) continue;

            foreach (var package in scan.Packages)
            {
                SetCompilingPackage(Path.GetFileName(package.FolderPath));
                loaded.Packages.Add(BuildPackage(loaded, package));
            }
        }

        AssignTypeIds(results);
        return results;
    }

    private LoadedStepPackage BuildPackage(LoadedStepProject project, ScannedPackage scanned)
    {
        var manifest = scanned.Manifest ?? new StepPackageManifest();
        var package = new LoadedStepPackage
        {
            FolderPath = scanned.FolderPath,
            ProjectPath = project.Path,
            ProjectName = project.Name,
            Manifest = manifest,
            Id = string.IsNullOrWhiteSpace(manifest.Id) ? Slug(Path.GetFileName(scanned.FolderPath)) : Slug(manifest.Id),
            SourceFiles = scanned.SourceFiles,
            AssemblyFiles = scanned.AssemblyFiles
        };

        var diagnostics = scanned.Diagnostics.ToList();
        if (scanned.Manifest is null)
        {
            package.Diagnostics = diagnostics;
            return package;
        }

        if (!ImageLabSdkVersion.IsCompatible(manifest.ApiVersion, out var apiError))
        {
            diagnostics.Add(StepDiagnostic.Error(
                Path.Combine(scanned.FolderPath, "step.json"), apiError!));
            package.Diagnostics = diagnostics;
            return package;
        }

        var build = compiler.Build(package.Id, scanned.SourceFiles, scanned.AssemblyFiles);
        diagnostics.AddRange(build.Diagnostics);
        package.SourceHash = build.SourceHash;
        package.Diagnostics = diagnostics;

        if (!build.Succeeded) return package;

        package.LoadContext = build.LoadContext;
        var steps = DiscoverStepTypes(build.Assembly!, package, diagnostics);
        if (steps.Count == 0)
        {
            diagnostics.Add(StepDiagnostic.Error(
                scanned.FolderPath,
                "The package compiled but contains no public, non-abstract ImageLabStep with a parameterless constructor."));
            package.Diagnostics = diagnostics;
            build.LoadContext?.Unload();
            package.LoadContext = null;
            return package;
        }

        package.Steps.AddRange(steps);
        package.Diagnostics = diagnostics;
        return package;
    }

    private static List<LoadedStepType> DiscoverStepTypes(Assembly assembly, LoadedStepPackage package, List<StepDiagnostic> diagnostics)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            diagnostics.Add(StepDiagnostic.Error(package.FolderPath,
                "The package types could not be loaded: " + exception.Message));
            types = exception.Types.Where(type => type is not null).Select(type => type!).ToArray();
        }

        var candidates = types
            .Where(type => type is not null && !type.IsAbstract && type.IsPublic
                && typeof(ImageLabStep).IsAssignableFrom(type))
            .ToList();

        var steps = new List<LoadedStepType>();
        foreach (var type in candidates)
        {
            var constructor = type.GetConstructor(Type.EmptyTypes);
            if (constructor is null)
            {
                diagnostics.Add(StepDiagnostic.Error(package.FolderPath,
                    type.Name + " needs a public parameterless constructor to be used as a step."));
                continue;
            }

            steps.Add(new LoadedStepType
            {
                Type = type,
                Package = package,
                Registration = new StepRegistration("", "", "", "")
            });
        }

        return steps;
    }

    /// <summary>
    /// Picks the ids the registry uses. The project segment keeps two projects from sharing an id,
    /// and steps whose ids collide inside one project get their class name appended.
    /// </summary>
    private static void AssignTypeIds(List<LoadedStepProject> projects)
    {
        var useProjectCategories = projects.Where(project => project.Packages.Any(package => package.Steps.Count > 0)).Count() > 1;
        var usedProjectSlugs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var project in projects)
        {
            var projectSlug = UniqueSlug(project.Slug, usedProjectSlugs);
            var category = useProjectCategories ? project.Name : DefaultCategory;

            var usedStepSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var package in project.Packages)
            {
                foreach (var step in package.Steps.ToList())
                {
                    var info = StepMetadata.InfoOf(step.Type);
                    var baseSlug = info?.Id ?? (package.Steps.Count == 1 ? package.Id : StepMetadata.Kebab(TrimStep(step.Type.Name)));
                    var stepSlug = Unique(Slug(baseSlug), step.Type, usedStepSlugs, package);

                    var registration = new StepRegistration(
                        $"{TypeIdPrefix}.{projectSlug}.{stepSlug}",
                        info?.Title ?? (package.Steps.Count == 1 && !string.IsNullOrEmpty(package.Manifest.Title)
                            ? package.Manifest.Title! : StepMetadata.DefaultTitle(step.Type)),
                        info?.Icon ?? package.Manifest.Icon ?? "puzzle", category,
                        info?.Description ?? package.Manifest.Description);

                    var index = package.Steps.IndexOf(step);
                    package.Steps[index] = new LoadedStepType { Type = step.Type, Package = package, Registration = registration };
                }
            }
        }
    }

    private static string Unique(string id, Type type, HashSet<string> used, LoadedStepPackage package)
    {
        if (used.Add(id)) return id;

        // declared id collision: split off by the step class name.
        var withType = Slug(id + "-" + StepMetadata.Kebab(TrimStep(type.Name)));
        if (used.Add(withType)) return withType;

        var suffix = 2;
        while (!used.Add($"{withType}-{suffix}")) suffix++;
        RLog.Warning("Image Lab step id {Id} appears more than once in {Package}", id, package.FolderPath);
        return $"{withType}-{suffix}";
    }

    private static string UniqueSlug(string slug, Dictionary<string, int> used)
    {
        if (used.TryAdd(slug, 1)) return slug;

        used[slug]++;
        return $"{slug}-{used[slug]}";
    }

    /// <summary>
    /// Finds the loaded package a project step belongs to, when it is loaded.
    /// </summary>
    public LoadedStepPackage? FindPackage(string typeId) =>
        _projects.SelectMany(project => project.Packages)
            .FirstOrDefault(package => package.Steps.Any(step => step.TypeId == typeId));

    /// <summary>
    /// Finds a loaded package step by its full type id.
    /// </summary>
    public LoadedStepType? FindStep(string typeId) =>
        _projects.SelectMany(project => project.Packages).SelectMany(package => package.Steps)
            .FirstOrDefault(step => step.TypeId == typeId);

    /// <summary>
    /// Describes how a restored step differs from what the project holds now, so a drifted step
    /// can be spotted. Returns null when the step's package is not loaded, when no hash was
    /// pinned, or when the sources are unchanged.
    /// </summary>
    public string? DescribeDrift(string typeId, StepPinning pinning)
    {
        var package = FindPackage(typeId);
        if (package is null || pinning.Hash.Length == 0 || package.SourceHash == pinning.Hash) return null;

        var pinned = package.DisplayVersion == pinning.Version ? "version " + pinning.Version
            : "version " + pinning.Version + ", the project now holds " + package.DisplayVersion;
        return $"The step \"{package.Title}\" was saved from {pinned} and its sources have changed since.";
    }

    /// <summary>
    /// Compiles the sources a recipe embedded for a step that has since drifted, and creates the
    /// exact step the recipe used. Null when the recipe saved none or the embedded sources stopped
    /// compiling; the reason comes out as the second item.
    /// </summary>
    public (ImageLabStep? Step, string? Error) CreateFromEmbedded(string typeId, StepPinning pinning)
    {
        var sources = pinning.Sources;
        if (sources is not { Count: > 0 }) return (null, null);

        var build = _embeddedBuilds.GetOrAdd(pinning.Hash,
            _ => compiler.BuildSources(pinning.Package, sources));
        if (!build.Succeeded)
        {
            var failure = build.Errors.FirstOrDefault();
            return (null, "The embedded sources of \"" + typeId + "\" could not be compiled: "
                + (failure?.Message ?? "unknown error"));
        }

        var stepId = typeId.Split('.').LastOrDefault() ?? typeId;
        var candidates = build.Assembly!.GetTypes()
            .Where(type => type is not null && !type.IsAbstract && type.IsPublic
                && typeof(ImageLabStep).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) is not null)
            .ToList();
        var type = candidates.FirstOrDefault(type => Matches(type, stepId, pinning))
            ?? (candidates.Count == 1 ? candidates[0] : null);
        if (type is null) return (null, "The embedded sources of \"" + typeId + "\" contain no matching step.");

        var info = StepMetadata.InfoOf(type);
        var step = (ImageLabStep)Activator.CreateInstance(type)!;
        step.AssignRegistration(new StepRegistration(typeId, info?.Title ?? StepMetadata.DefaultTitle(type),
            info?.Icon ?? "puzzle", DefaultCategory, info?.Description));
        return (step, null);
    }

    private static bool Matches(Type type, string stepId, StepPinning pinning) =>
        string.Equals(StepMetadata.DefaultId(type), stepId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(StepMetadata.Kebab(TrimStep(type.Name)), stepId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(pinning.Package, stepId, StringComparison.OrdinalIgnoreCase);

    private void RestartWatchers()
    {
        using var scope = _watcherLock.EnterScope();

        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();

        if (!Settings.AutoReload) return;

        foreach (var project in Settings.Projects.Where(project => project.Enabled))
        {
            if (!Directory.Exists(project.Path)) continue;

            try
            {
                var watcher = new FileSystemWatcher(project.Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                };
                watcher.Changed += OnProjectFileChanged;
                watcher.Created += OnProjectFileChanged;
                watcher.Deleted += OnProjectFileChanged;
                watcher.Renamed += OnProjectFileChanged;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception exception)
            {
                RLog.Warning("Cannot watch Image Lab project {Path}: {Message}", project.Path, exception.Message);
            }
        }
    }

    private void OnProjectFileChanged(object sender, FileSystemEventArgs args)
    {
        if (!IsRelevant(args.FullPath)) return;

        SetCompiling(true);
        _debounce?.Dispose();
        _debounce = new Timer(_ => _ = ReloadFromWatcher(), null, DebounceMilliseconds, Timeout.Infinite);
    }

    /// <summary>
    /// True for the files that change what a project compiles or how it is described.
    /// </summary>
    private static bool IsRelevant(string path) =>
        Path.GetFileName(path).EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
        || Path.GetFileName(path).Equals("step.json", StringComparison.OrdinalIgnoreCase)
        || Path.GetFileName(path).Equals("project.json", StringComparison.OrdinalIgnoreCase);

    private async Task ReloadFromWatcher()
    {
        try
        {
            await Reload();
        }
        catch (Exception exception)
        {
            SetCompiling(false);
            RLog.Warning("Reloading Image Lab step projects failed: {Message}", exception.Message);
        }
    }

    /// <summary>
    /// Stops the file watchers.
    /// </summary>
    public void Dispose()
    {
        using (_watcherLock.EnterScope())
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();
        }

        _debounce?.Dispose();
        _debounce = null;
    }

    private void SetCompiling(bool compiling)
    {
        if (IsCompiling == compiling && (compiling || CompilingPackage is null)) return;
        IsCompiling = compiling;
        CompilingPackage = compiling ? CompilingPackage : null;
        CompilingChanged?.Invoke();
    }

    private void SetCompilingPackage(string package)
    {
        if (CompilingPackage == package) return;
        CompilingPackage = package;
        CompilingChanged?.Invoke();
    }

    /// <summary>
    /// Releases the load contexts of a set of projects.
    /// </summary>
    private static void UnloadPackages(IEnumerable<LoadedStepProject> projects)
    {
        foreach (var package in projects.SelectMany(project => project.Packages))
        {
            package.LoadContext?.Unload();
            package.LoadContext = null;
        }
    }

    private static string TrimStep(string name) =>
        name.Length > 4 && name.EndsWith("Step", StringComparison.Ordinal) ? name[..^4] : name;

    private static string Slug(string value)
    {
        var slug = new string(value.Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal)) slug = slug.Replace("--", "-", StringComparison.Ordinal);
        slug = slug.Trim('-');
        return slug.Length > 0 ? slug : "project";
    }

    private static bool PathEquals(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// A project folder the user registered in the settings.
/// </summary>
public sealed class StepProjectEntry
{
    /// <summary>Full path of the project folder.</summary>
    public string Path { get; set; } = "";
    /// <summary>False keeps the project registered but excludes it from loading.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// The persisted Image Lab project settings.
/// </summary>
public sealed class StepProjectSettings
{
    /// <summary>The registered project folders, in the order they were added.</summary>
    public List<StepProjectEntry> Projects { get; set; } = new();
    /// <summary>True reloads the projects when their files change; false needs the reload button.</summary>
    public bool AutoReload { get; set; } = true;
}

/// <summary>
/// Reads and writes the Image Lab project settings under the application's config folder.
/// </summary>
public sealed class StepProjectStore
{
    private readonly string _configBasePath;
    private readonly string _settingsPath;
    private StepProjectSettings? _current;

    public StepProjectStore(string configBasePath)
    {
        _configBasePath = configBasePath;
        _settingsPath = Path.Combine(_configBasePath, "imagelab-projects.json");
        ApprovalsPath = Path.Combine(_configBasePath, "imagelab-approvals.json");
    }

    /// <summary>
    /// Returns the persisted settings, creating empty ones when none exist or they cannot be read.
    /// </summary>
    /// <summary>Where the approved code fingerprints of the projects are kept.</summary>
    public string ApprovalsPath { get; }

    public StepProjectSettings Load()
    {
        if (_current is not null) return _current;

        try
        {
            if (File.Exists(_settingsPath))
                _current = System.Text.Json.JsonSerializer.Deserialize<StepProjectSettings>(File.ReadAllText(_settingsPath));
        }
        catch (Exception exception)
        {
            RLog.Warning("Failed to read Image Lab project settings from {Path}: {Message}", _settingsPath, exception.Message);
        }

        return _current ?? (_current = new StepProjectSettings());
    }

    /// <summary>
    /// Saves the settings so the projects are picked up on the next start.
    /// </summary>
    public void Save(StepProjectSettings settings)
    {
        _current = settings;

        try
        {
            Directory.CreateDirectory(_configBasePath);
            File.WriteAllText(_settingsPath, System.Text.Json.JsonSerializer.Serialize(settings, SerializerOptions));
        }
        catch (Exception exception)
        {
            RLog.Warning("Failed to write Image Lab project settings to {Path}: {Message}", _settingsPath, exception.Message);
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
}
