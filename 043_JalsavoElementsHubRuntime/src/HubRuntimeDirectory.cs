using System.Diagnostics;
using System.Text.Json;

namespace Jalsavo.ElementsHub.Runtime;

/// <summary>
/// The shared, per-user directory of descriptor files -- one per live instance, keyed by
/// process id (ADR-0001 D3/D5, Rev.A1): enumerate the live instances, or read the one for
/// a given process id. No mutex, one file per instance; liveness is the file plus its
/// process id and that process's start time.
/// </summary>
public sealed class HubRuntimeDirectory
{
    /// <summary>Treats the process and its published descriptor as the same instance only within this window.</summary>
    private static readonly TimeSpan _startTimeTolerance = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One shared options instance for reads and writes, so the camelCase property names written to
    /// disk are the same ones read back.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The default directory: per-user under LocalApplicationData, split by build category and runtime name.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Jalsavo Instruments Ltd",
        "Jalsavo Elements Hub" + (Category == "release" ? string.Empty : " - " + EnvironmentName),
        "Runtime");

    /// <summary>
    /// Fixed at "rc", so EnvironmentName is "rc" and DefaultPath gets the " - rc" suffix.
    /// </summary>
    private static string Category => "rc";

    /// <summary>The default environment name: the build category.</summary>
    public static string EnvironmentName
        => Category.Replace("#", "").Replace("category", "devmachine");

    /// <summary>Initializes a directory at the specified path.</summary>
    public HubRuntimeDirectory(string path)
    {
        DirectoryPath = path;
    }

    /// <summary>The directory's full path.</summary>
    public string DirectoryPath { get; }

    /// <summary>The descriptor file for a process id.</summary>
    public string FileFor(int processId)
        => Path.Combine(DirectoryPath, $"hub-{processId}.json");

    /// <summary>
    /// Writes a descriptor atomically (stage-then-move), checking that the staged file holds
    /// every serialized byte before it replaces the published one.
    /// </summary>
    public void Write(HubRuntimeDescriptor descriptor)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = FileFor(descriptor.ProcessId);
        // Staging next to the target keeps the move on one volume, so readers see either the old
        // file or the complete new one, never a partial file.
        var staging = path + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(descriptor, _jsonOptions);
        File.WriteAllBytes(staging, bytes);

        // The length check runs before the move, so a short staged file never replaces the
        // published descriptor.
        if (new FileInfo(staging).Length != bytes.Length)
        {
            throw new IOException("Short write while staging " + staging + ".");
        }

        // Overwrite is true so a rewrite by the same process replaces its earlier descriptor.
        File.Move(staging, path, true);
    }

    /// <summary>Deletes a single instance's descriptor, if any.</summary>
    public void Delete(int processId)
    {
        // Best-effort: a missing file, a locked file or a denied delete is ignored.
        try { File.Delete(FileFor(processId)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The one instance's descriptor, or null when the file is absent, stale, or corrupt.</summary>
    public HubRuntimeDescriptor? TryRead(int processId)
    {
        var descriptor = TryLoad(FileFor(processId));
        return descriptor is not null && IsAlive(descriptor) ? descriptor : null;
    }

    /// <summary>Every descriptor belonging to a live process, newest first.</summary>
    public IReadOnlyList<HubRuntimeDescriptor> ReadAlive()
    {
        if (!Directory.Exists(DirectoryPath))
        {
            return Array.Empty<HubRuntimeDescriptor>();
        }

        // The "hub-*.json" pattern skips ".tmp" staging files, so a descriptor that is half
        // written is never loaded.
        return Directory.EnumerateFiles(DirectoryPath, "hub-*.json")
            .Select(TryLoad)
            .OfType<HubRuntimeDescriptor>()
            .Where(IsAlive)
            .OrderByDescending(d => d.StartedAt)
            .ToList();
    }

    /// <summary>Removes descriptors whose process is gone (best-effort); returns how many were removed.</summary>
    public int PruneStale()
    {
        if (!Directory.Exists(DirectoryPath))
        {
            return 0;
        }

        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(DirectoryPath, "hub-*.json"))
        {
            var descriptor = TryLoad(file);
            // Corrupt or unreadable files are deleted along with dead ones, so they are counted as
            // stale too.
            if (descriptor is null || !IsAlive(descriptor))
            {
                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        return removed;
    }

    private static HubRuntimeDescriptor? TryLoad(string file)
    {
        try
        {
            // Between enumeration and this read the file may have vanished or be mid-replace; all
            // those cases become null rather than an exception.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<HubRuntimeDescriptor>(File.ReadAllBytes(file), _jsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True when the process is running and started within the expected time span.</summary>
    public static bool IsAlive(HubRuntimeDescriptor descriptor)
    {
        try
        {
            // Process ids are reused, so an existing process is only taken as this instance if its
            // start time is within 30 s of StartedAt, in either direction.
            var process = Process.GetProcessById(descriptor.ProcessId);
            try
            {
                return !process.HasExited
                    && (new DateTimeOffset(process.StartTime) - descriptor.StartedAt).Duration() <= _startTimeTolerance;
            }
            finally
            {
                // Disposed on every path, including when StartTime throws.
                process.Dispose();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Covers a pid with no process (ArgumentException), a process that exits mid-check,
            // and a start time that cannot be read; all count as not alive.
            return false;
        }
    }
}
