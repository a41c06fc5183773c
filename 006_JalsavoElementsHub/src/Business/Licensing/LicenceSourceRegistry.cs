using System.Text.Json;

using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.SeltaVex.Licensing;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Business.Licensing;

/// <summary>Durable file-backed licence source registry.</summary>
public sealed class LicenceSourceRegistry
{
    private readonly string _filePath;
    /// <summary>
    /// Guards the read-modify-write in Add and Remove so concurrent edits in one process do not
    /// lose entries.
    /// </summary>
    private readonly Lock _sync = new();

    public LicenceSourceRegistry(string filePath)
    {
        _filePath = filePath;
    }

    public static string DefaultPath => Path.Combine(AppService.LocalAppData, "Settings", "LicenceSources.json");

    public LicenceSourceRegistry()
        :this(DefaultPath)
    { }

    /// <summary>Returns the normalized stored source paths, excluding the hub default store.</summary>
    public IReadOnlyList<string> GetSources()
    {
        using (_sync.EnterScope())
        {
            // A missing or unreadable registry file yields an empty list rather than an exception.
            return Load();
        }
    }

    /// <summary>Adds a canonical file or directory path. Returns false if already present.</summary>
    public bool Add(string path)
    {
        var normalized = Normalize(path);
        using (_sync.EnterScope())
        {
            var current = Load().ToList();
            // Comparison is case-insensitive, so paths differing only in case count as duplicates.
            if (current.Any(source => PathsEqual(source, normalized)))
            {
                return false;
            }

            current.Add(normalized);
            Save(current);
            return true;
        }
    }

    /// <summary>Removes the exact configured source. Returns false if it is absent.</summary>
    public bool Remove(string path)
    {
        var normalized = Normalize(path);
        using (_sync.EnterScope())
        {
            var current = Load().ToList();
            var removed = current.RemoveAll(source => PathsEqual(source, normalized));
            if (removed == 0)
            {
                return false;
            }

            Save(current);
            return true;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// All tokens currently present in the configured licence sources. A file source is
    /// parsed directly; a directory source is scanned recursively for token-shaped files and
    /// each matching file is parsed.
    /// </summary>
    public IReadOnlyList<string> LoadTokens()
    {
        var tokens = new List<string>();
        foreach (var source in this.GetSources())
        {
            try
            {
                if (File.Exists(source))
                {
                    tokens.AddRange(LicenceTokenStore.Parse(File.ReadAllText(source)));
                }
                else if (Directory.Exists(source))
                {
                    // A file matching several patterns would be read more than once; duplicates
                    // are removed later by the Distinct in LicenceService.
                    foreach (var file in EnumerateLicenceFiles(source))
                    {
                        tokens.AddRange(LicenceTokenStore.Parse(File.ReadAllText(file)));
                    }
                }
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Could not read licence source {Source}", source);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Number of tokens in a single source path. A directory is scanned recursively for
    /// token-shaped files, as in <see cref="LoadTokens"/>. Returns 0 on error.
    /// </summary>
    public int CountTokens(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return LicenceTokenStore.Parse(File.ReadAllText(path)).Count;
            }

            if (Directory.Exists(path))
            {
                return EnumerateLicenceFiles(path)
                    .Sum(file => LicenceTokenStore.Parse(File.ReadAllText(file)).Count);
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not count licence tokens in {Source}", path);
        }

        return 0;
    }

    private static readonly string[] LicenceFilePatterns = ["*.txt", "*.json", "*.jwt", "*.lic", "*.key"];

    /// <summary>
    /// Enumeration is lazy, so access errors surface while iterating, inside the callers' try
    /// blocks.
    /// </summary>
    private static IEnumerable<string> EnumerateLicenceFiles(string directory) =>
        LicenceFilePatterns.SelectMany(pattern =>
            Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories));


    private List<string> Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath)) ?? [];
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not read licence sources from {Path}", _filePath);
            return [];
        }
    }

    private void Save(List<string> sources)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_filePath, JsonSerializer.Serialize(sources, JsonOptions));
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not save licence sources to {Path}", _filePath);
            // Rethrown after logging so Add and Remove never report success for a change that was
            // not written.
            throw;
        }
    }

    public static bool TryNormalize(string path, out string normalized)
    {
        normalized = string.Empty;
        // Rejects blank input and invalid characters before GetFullPath, which would otherwise
        // throw.
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }
        try
        {
            normalized = Normalize(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Normalize is applied on write, comparison is tolerant of older stored entries.
    // Trimming the trailing separator from a volume root would leave only the volume, so the root keeps it.

    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For a root such as C:\ trimming gives C:, so the untrimmed form is kept.
        return normalized.EndsWith(Path.VolumeSeparatorChar)
            ? full
            : normalized;
    }

    private static bool PathsEqual(string left, string right) =>
        string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase);

    private static string Canonical(string path) =>
        path.Length == 2 && path[1] == Path.VolumeSeparatorChar
            ? path + Path.DirectorySeparatorChar
            : path;
}
