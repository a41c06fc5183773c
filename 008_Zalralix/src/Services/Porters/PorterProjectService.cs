/*
 * Keeps a list of porter folders in a JSON settings file. It compiles each porter project found in
 * those folders and creates its public importer and job-exporter classes, holding them as
 * LoadedPorter records. Initialize, Refresh, AddFolder, RemoveFolder and CreatePorter all lead to
 * RebuildAll. Under a one-slot semaphore, RebuildAll rebuilds every project, replaces the porter
 * list, unloads the previous load contexts, recreates the file watchers and raises Changed. When a
 * watcher sees a .cs or porter.json change, it queues that project's folder and restarts a
 * debounce timer; if the change is outside any loaded project, a full rebuild is queued instead.
 * Test runs detection and import of a single file against one loaded porter and keeps nothing.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Zalralix.Porters;
using Zalralix.Services.ImageLab.Projects;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.Porters;

/// <summary>
/// Keeps the registered porter project folders, builds the porters in them and rebuilds them when their sources change.
/// </summary>
public sealed partial class PorterProjectService : IDisposable
{
    /// <summary>
    /// Quiet period after the last watched change. Each event restarts it, so saves 100 ms apart
    /// produce one rebuild 400 ms after the final save.
    /// </summary>
    private const int DebounceMilliseconds = 400;

    private readonly string _settingsPath;
    private readonly StepPackageCompiler _compiler = new([typeof(PorterImporter).Assembly], "Porter");
    /// <summary>
    /// One-slot semaphore that makes RebuildAll and Rebuild run one at a time, so two builds never
    /// replace _porters or unload contexts together. It is awaited rather than locked because
    /// builds await inside it.
    /// </summary>
    private readonly SemaphoreSlim _buildLock = new(1, 1);
    /// <summary>
    /// Guards the watcher list, the pending-folder set and the debounce timer. These are touched
    /// from watcher event threads, timer callbacks and Dispose.
    /// </summary>
    private readonly Lock _watcherLock = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Project folders waiting for a rebuild, compared ignoring case so a folder queued twice is
    /// rebuilt once. The entry "*" means a full rebuild.
    /// </summary>
    private readonly HashSet<string> _pendingFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional licence check. When it is null, porters count as licensed; the check runs again on
    /// every full rebuild.
    /// </summary>
    private readonly Func<Task<bool>>? _isLicensed;

    private Timer? _debounce;
    /// <summary>
    /// Always replaced as a whole list rather than changed in place, so a caller holding Porters
    /// keeps a consistent snapshot.
    /// </summary>
    private List<LoadedPorter> _porters = [];

    /// <summary>
    /// Stays true until RebuildAll consults the licence check; while it is false, Rebuild compiles
    /// nothing.
    /// </summary>
    public bool IsLicensed { get; private set; } = true;
    public PorterProjectSettings Settings { get; private set; } = new();

    public PorterProjectService(string configBasePath, Func<Task<bool>>? isLicensed = null)
    {
        _settingsPath = Path.Combine(configBasePath, "porter-projects.json");
        _isLicensed = isLicensed;
    }

    public async Task Refresh()
    {
        // Before Initialize the settings are not loaded, so a refresh does nothing instead of
        // building from an empty folder list.
        if (Initialized) await RebuildAll();
    }

    public IReadOnlyList<LoadedPorter> Porters => _porters;
    public bool Initialized { get; private set; }
    public event Action? Changed;

    public async Task Initialize()
    {
        // Repeat calls return at once. Initialized becomes true only after the first full build
        // has finished.
        if (Initialized) return;
        Settings = LoadSettings();
        await RebuildAll();
        Initialized = true;
    }

    public async Task AddFolder(string path)
    {
        // Relative paths are resolved against the current directory, so the duplicate check
        // compares absolute paths.
        var full = Path.GetFullPath(path);
        if (!Settings.Folders.Contains(full, StringComparer.OrdinalIgnoreCase))
        {
            Settings.Folders.Add(full);
            SaveSettings();
        }
        // Rebuilds even when the folder was already registered, so adding a known folder works as
        // a refresh.
        await RebuildAll();
    }

    public async Task RemoveFolder(string path)
    {
        // The path is compared as given, ignoring case. The rebuild afterwards drops that folder's
        // porters and its watcher.
        Settings.Folders.RemoveAll(folder => string.Equals(folder, path, StringComparison.OrdinalIgnoreCase));
        SaveSettings();
        await RebuildAll();
    }

    public LoadedPorter? Find(string folder) =>
        _porters.FirstOrDefault(porter => string.Equals(porter.Folder, folder, StringComparison.OrdinalIgnoreCase));

    public async Task<LoadedPorter> Rebuild(string folder)
    {
        // Without a licence nothing is compiled. The returned record only carries the error and is
        // not added to Porters.
        if (!IsLicensed)
            return new LoadedPorter
            {
                Folder = folder,
                ManifestError = "Porters need the Zalralix Porters licence.",
            };

        await _buildLock.WaitAsync();
        try
        {
            var loaded = await Task.Run(() => Build(folder));
            var old = Find(folder);
            // The old entry is removed by reference and the new one appended, then the list is
            // re-sorted by title to match the order RebuildAll produces.
            _porters = _porters.Where(porter => porter != old).Append(loaded)
                .OrderBy(porter => porter.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // The previous assembly is unloaded only after the new list is published, so Porters
            // never refers to an unloaded porter.
            old?.LoadContext?.Unload();
            Changed?.Invoke();
            return loaded;
        }
        finally { _buildLock.Release(); }
    }

    /// <summary>Create and register a new importer project inside <paramref name="parent"/>.</summary>
    public async Task<string> CreatePorter(string parent, string title)
    {
        var folder = PorterScaffolder.Create(parent, title, typeof(PorterImporter).Assembly.Location);
        // Registers the new folder only if neither it nor its parent is already registered. A
        // registered parent that is not itself a project already yields the child through the
        // one-level scan in ProjectFolders.
        if (!Settings.Folders.Any(registered =>
                string.Equals(registered, folder, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registered, Path.GetDirectoryName(folder)!, StringComparison.OrdinalIgnoreCase)))
        {
            Settings.Folders.Add(folder);
            SaveSettings();
        }
        await RebuildAll();
        return folder;
    }

    /// <summary>
    /// Run an importer against one file - detection for every importer, the one with the highest confidence
    /// imports it onto a scratch space. Nothing is saved anywhere.
    /// </summary>
    public static async Task<PorterTestResult> Test(LoadedPorter porter, string fileName, byte[] data,
        Func<string, byte[]?>? sibling, CancellationToken cancellationToken)
    {
        var file = new PorterFile(fileName, data, sibling);
        var watch = Stopwatch.StartNew();
        // Declared outside Task.Run, so detections gathered before a failure or cancellation still
        // appear in the result.
        var detections = new List<(PorterImporter Importer, PorterConfidence Confidence)>();
        try
        {
            return await Task.Run(() =>
            {
                foreach (var importer in porter.Importers)
                    detections.Add((importer, importer.Detect(file)));

                // Importers that answer None are dropped and the highest confidence wins.
                // OrderByDescending is stable, so on a tie the importer listed first in
                // porter.Importers is chosen.
                var chosen = detections
                    .Where(detection => detection.Confidence != PorterConfidence.None)
                    .OrderByDescending(detection => detection.Confidence)
                    .Select(detection => detection.Importer)
                    .FirstOrDefault();
                if (chosen == null)
                    return new PorterTestResult(fileName, detections, null, null,
                        "No importer of this porter claims the file (Detect returned None).", watch.Elapsed);

                // Import writes into a new context, which is returned in the result and stored
                // nowhere else.
                var context = new PorterImportContext(cancellationToken);
                chosen.Import(file, context);
                return new PorterTestResult(fileName, detections, chosen, context, null, watch.Elapsed);
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException ends up here, whether it comes from Task.Run not
            // starting or is thrown by an importer.
            return new PorterTestResult(fileName, detections, null, null, "Cancelled.", watch.Elapsed);
        }
        catch (Exception exception)
        {
            // Exceptions from reflection-invoked code arrive wrapped in TargetInvocationException.
            // Unwrapping shows the importer's own exception type and message, with the source line
            // from Location appended when it is known.
            var inner = exception is TargetInvocationException { InnerException: { } invocation } ? invocation : exception;
            return new PorterTestResult(fileName, detections, null, null,
                $"{inner.GetType().Name}: {inner.Message}{Location(inner)}", watch.Elapsed);
        }
    }

    /// <summary>The hand-written C# of a porter project: everything except its build output.</summary>
    internal static IEnumerable<string> SourceFiles(string folder)
    {
        // A missing folder yields no sources instead of throwing.
        if (!Directory.Exists(folder)) return [];
        // Sorted ignoring case, so the compiler gets the same set of files in the same order on
        // every build.
        return Directory.EnumerateFiles(folder, "*.cs", SearchOption.AllDirectories)
            .Where(file =>
            {
                // Paths are judged relative to the project root, so only a top-level bin or obj
                // folder is excluded; for example, src/bin/X.cs is still compiled.
                var relative = Path.GetRelativePath(folder, file);
                return !IsBuildOutput(relative);
            })
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsBuildOutput(string relative)
    {
        // Splits on both separators, so "obj/Debug/a.cs" and "obj\Debug\a.cs" both give "obj" as
        // the first segment.
        var first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return first.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
               first.Equals("obj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Which line of the importer source a failure came from, when the stack says so.</summary>
    private static string Location(Exception exception)
    {
        var frame = new StackTrace(exception, true).GetFrames()
            .FirstOrDefault(candidate => candidate.GetFileName() is { } path &&
                                         path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase));
        return frame == null
            ? ""
            : $" ({Path.GetFileName(frame.GetFileName())}, line {frame.GetFileLineNumber()})";
    }

    /// <summary>
    /// A registered folder is either a project itself, because it holds porter.json, or a container
    /// whose direct children with porter.json are projects. Deeper levels and folders that no
    /// longer exist are skipped.
    /// </summary>
    private IEnumerable<string> ProjectFolders()
    {
        foreach (var folder in Settings.Folders.Where(Directory.Exists))
        {
            if (File.Exists(Path.Combine(folder, "porter.json")))
            {
                yield return folder;
                continue;
            }
            foreach (var child in Directory.EnumerateDirectories(folder).Where(child =>
                         File.Exists(Path.Combine(child, "porter.json"))))
                yield return child;
        }
    }

    private async Task RebuildAll()
    {
        await _buildLock.WaitAsync();
        try
        {
            // The licence is checked once per full rebuild. When unlicensed, the folder list is
            // empty, so the swap below unloads every porter.
            IsLicensed = _isLicensed == null || await _isLicensed();
            var folders = IsLicensed
                ? ProjectFolders().Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
            // Folders are built one after another on a thread-pool thread.
            var loaded = await Task.Run(() => folders.Select(Build).ToList());

            var old = _porters;
            _porters = loaded.OrderBy(porter => porter.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // The old contexts are unloaded only after _porters points at the new list.
            foreach (var porter in old) porter.LoadContext?.Unload();

            // Recreated after every full rebuild, so added or removed registered folders are
            // watched or dropped.
            RestartWatchers();
            Changed?.Invoke();
        }
        finally { _buildLock.Release(); }
    }

    private LoadedPorter Build(string folder)
    {
        // Read reports problems through manifestError. An incompatible API version becomes an
        // error too, and either one stops the build before anything is compiled.
        var manifest = PorterManifest.Read(Path.Combine(folder, "porter.json"), out var manifestError);
        if (manifest != null && !PorterSdkVersion.IsCompatible(manifest.ApiVersion))
            manifestError = $"porter.json asks for porter API {manifest.ApiVersion ?? "(none)"}; " +
                            $"this Zalralix provides {PorterSdkVersion.Current}.";
        if (manifestError != null)
            return new LoadedPorter
            {
                Folder = folder, Manifest = manifest, ManifestError = manifestError,
            };

        var sources = PorterProjectService.SourceFiles(folder).ToList();
        // Only DLLs directly inside lib are passed to the compiler along with the sources.
        var libs = Directory.Exists(Path.Combine(folder, "lib"))
            ? Directory.GetFiles(Path.Combine(folder, "lib"), "*.dll")
            : [];
        // The build name is the manifest Id, falling back to the folder name; a folder ".../Tiff"
        // with no Id gives "Tiff".
        var build = _compiler.Build(manifest!.Id ?? Path.GetFileName(folder), sources, libs);
        // A failed compile keeps its diagnostics and source hash but has no assembly or load
        // context.
        if (!build.Succeeded)
            return new LoadedPorter
            {
                Folder = folder, Manifest = manifest,
                Diagnostics = build.Diagnostics, SourceHash = build.SourceHash,
            };

        var diagnostics = new List<StepDiagnostic>(build.Diagnostics);
        var importers = new List<PorterImporter>();
        // Instantiates only public, non-abstract types assignable to PorterImporter, each through
        // its parameterless constructor.
        foreach (var type in build.Assembly!.GetTypes().Where(type =>
                     type is { IsAbstract: false, IsPublic: true } &&
                     typeof(PorterImporter).IsAssignableFrom(type)))
        {
            try
            {
                var importer = (PorterImporter)Activator.CreateInstance(type)!;
                // Every importer in the project gets the same id, version and source hash. Title
                // falls back to the type's own name when the manifest has none.
                importer.Registration = new PorterRegistration(
                    manifest.Id ?? Path.GetFileName(folder), manifest.Title ?? type.Name,
                    manifest.Version, build.SourceHash);
                importers.Add(importer);
            }
            catch (Exception exception)
            {
                // A failing constructor arrives wrapped, so the inner message is reported. One bad
                // type does not stop the other types from loading.
                diagnostics.Add(StepDiagnostic.Error(type.Name,
                    $"{type.Name} could not be created (it needs a public constructor without parameters): " +
                    $"{(exception.InnerException ?? exception).Message}"));
            }
        }

        // Job exporters follow the same rules as importers: public, non-abstract, created through
        // a parameterless constructor and registered with the manifest identity.
        var jobExporters = new List<PorterJobExporter>();
        foreach (var type in build.Assembly.GetTypes().Where(type =>
                     type is { IsAbstract: false, IsPublic: true } &&
                     typeof(PorterJobExporter).IsAssignableFrom(type)))
        {
            try
            {
                var exporter = (PorterJobExporter)Activator.CreateInstance(type)!;
                exporter.Registration = new PorterRegistration(
                    manifest.Id ?? Path.GetFileName(folder), manifest.Title ?? type.Name,
                    manifest.Version, build.SourceHash);
                jobExporters.Add(exporter);
            }
            catch (Exception exception)
            {
                diagnostics.Add(StepDiagnostic.Error(type.Name,
                    $"{type.Name} could not be created (it needs a public constructor without parameters): " +
                    $"{(exception.InnerException ?? exception).Message}"));
            }
        }

        // The "nothing to load" error is added only when no other error exists, so it never hides
        // a real failure.
        if (importers.Count == 0 && jobExporters.Count == 0 &&
            !diagnostics.Any(diagnostic => diagnostic.IsError))
            diagnostics.Add(StepDiagnostic.Error(folder,
                "The project compiles but has no public class derived from PorterImporter or PorterJobExporter."));

        // The load context is kept so the next rebuild can unload this assembly.
        return new LoadedPorter
        {
            Folder = folder, Manifest = manifest, Diagnostics = diagnostics,
            Importers = importers, Exporters = jobExporters,
            SourceHash = build.SourceHash, LoadContext = build.LoadContext,
        };
    }

    // ---- watching for a rebuild ------------------------------------------------------------------------------

    private void RestartWatchers()
    {
        lock (_watcherLock)
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            foreach (var folder in Settings.Folders.Where(Directory.Exists))
            {
                try
                {
                    // Watches the whole registered folder, subfolders included; OnFileChanged
                    // decides which events matter.
                    var watcher = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    };
                    watcher.Changed += OnFileChanged;
                    watcher.Created += OnFileChanged;
                    watcher.Deleted += OnFileChanged;
                    watcher.Renamed += OnFileChanged;
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception exception)
                {
                    // A folder that cannot be watched is logged and skipped; the other folders
                    // still get watchers.
                    RLog.Warning("Cannot watch porter folder {Path}: {Message}", folder, exception.Message);
                }
            }
        }
    }

    private void OnFileChanged(object? sender, FileSystemEventArgs args)
    {
        var name = Path.GetFileName(args.FullPath);
        // Only C# sources and porter.json trigger rebuilds.
        if (!name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("porter.json", StringComparison.OrdinalIgnoreCase)) return;
        // The separator suffix keeps ".../Tiff2/a.cs" from matching the project ".../Tiff". A
        // change under no loaded porter, such as a new project folder, queues "*" for a full
        // rebuild.
        var porter = _porters.FirstOrDefault(porter => args.FullPath.StartsWith(porter.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        lock (_watcherLock)
        {
            _pendingFolders.Add(porter?.Folder ?? "*");
            // Replacing the one-shot timer restarts the quiet period; Timeout.Infinite keeps it
            // from repeating.
            _debounce?.Dispose();
            // The returned task is discarded, so RebuildPending has to catch and log its own
            // failures.
            _debounce = new Timer(
                static state => _ = ((PorterProjectService)state!).RebuildPending(), this,
                DebounceMilliseconds, Timeout.Infinite);
        }
    }

    private async Task RebuildPending()
    {
        string[] folders;
        lock (_watcherLock)
        {
            // Copied and cleared under the lock, so events arriving during the rebuild start a new
            // round.
            folders = _pendingFolders.ToArray();
            _pendingFolders.Clear();
        }
        try
        {
            // "*" replaces any per-folder rebuilds, because RebuildAll covers them.
            if (folders.Contains("*")) { await RebuildAll(); return; }
            foreach (var folder in folders) await Rebuild(folder);
        }
        catch (Exception exception)
        {
            RLog.Warning("Rebuilding porters failed: {Message}", exception.Message);
        }
    }

    // ---- settings --------------------------------------------------------------------------------------------

    private PorterProjectSettings LoadSettings()
    {
        try
        {
            // A missing file or JSON null gives default settings. A read or parse failure is
            // logged and also gives defaults.
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<PorterProjectSettings>(File.ReadAllText(_settingsPath)) ?? new PorterProjectSettings();
        }
        catch (Exception exception)
        {
            RLog.Warning("Failed to read porter settings from {Path}: {Message}", _settingsPath, exception.Message);
        }
        return new PorterProjectSettings();
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            // Written to a .tmp file and then moved over the real one, so an interrupted write
            // leaves the previous settings file intact.
            var temp = _settingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Settings, SettingsOptions));
            File.Move(temp, _settingsPath, overwrite: true);
        }
        catch (Exception exception)
        {
            RLog.Warning("Failed to write porter settings to {Path}: {Message}", _settingsPath, exception.Message);
        }
    }

    private static readonly JsonSerializerOptions SettingsOptions = new() { WriteIndented = true };

    public void Dispose()
    {
        // Stops the debounce timer and every watcher under the lock. Loaded porter contexts are
        // not unloaded here.
        lock (_watcherLock)
        {
            _debounce?.Dispose();
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
        }
    }
}
