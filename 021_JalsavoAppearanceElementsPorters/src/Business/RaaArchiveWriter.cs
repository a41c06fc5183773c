using System.Globalization;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace Jalsavo.AppearanceElements.Porters.Business;

/// <summary>
/// Writes a .raa archive incrementally, one measurement entry at a time.
///
/// <para>
/// Each measurement is first written as a file into a per-export recovery
/// folder and then added to the archive with
/// <see cref="CompressionLevel.SmallestSize"/>.
/// </para>
///
/// <para>
/// The archive is written to a temp file, closed, and only then moved over
/// the target. A failed or cancelled export never leaves a truncated .raa
/// file, and a pre-existing complete archive survives an aborted export
/// untouched.
/// </para>
///
/// <para>
/// If an export does not complete after measurements were written, every
/// staged measurement is kept in the recovery folder under its entry name.
/// </para>
///
/// <para>
/// Instances are not thread-safe; the caller is expected to use them from a
/// single thread.
/// </para>
/// </summary>
public sealed class RaaArchiveWriter : IAsyncDisposable
{
    /// <summary>
    /// Age past which a leftover <c>.tmp</c> sibling is assumed to belong to a
    /// past, crashed export and is deleted when the directory is next used.
    /// Kept at a day so a concurrent export into the same folder is never
    /// disturbed while it is legitimately running.
    /// </summary>
    private static readonly TimeSpan StaleTempAge = TimeSpan.FromDays(1);

    private const string TempExtension = ".tmp";

    private readonly string _targetPath;
    private readonly string _tempPath;
    private readonly ZipArchive _archive;
    private readonly ILogger _logger;
    private readonly HashSet<string> _entryNames = new(StringComparer.OrdinalIgnoreCase);
    private bool _committed;
    private bool _disposed;

    private RaaArchiveWriter(
        string targetPath,
        string tempPath,
        string recoveryDirectory,
        ZipArchive archive,
        ILogger logger)
    {
        _targetPath = targetPath;
        _tempPath = tempPath;
        _archive = archive;
        _logger = logger;
        RecoveryDirectory = recoveryDirectory;
    }

    /// <summary>Folder in which the measurements of this export are staged.</summary>
    public string RecoveryDirectory { get; }

    /// <summary>Measurement entries written so far.</summary>
    public int EntryCount { get; private set; }

    /// <summary>
    /// Starts a new archive at <paramref name="targetPath"/>. Nothing is
    /// published at the target until <see cref="Commit"/> is called.
    /// </summary>
    /// <param name="recoveryRoot">
    /// Parent directory for the per-export staging folder, which is created
    /// immediately and holds every measurement until the archive is committed.
    /// </param>
    public static async Task<RaaArchiveWriter> Create(
        string targetPath,
        string recoveryRoot,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryRoot);

        logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        var directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
            CleanUpStaleTempFiles(directory, logger);
        }

        var tempPath = targetPath + TempExtension;
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        var recoveryDirectory = CreateRecoveryDirectory(recoveryRoot);

        var archive = await ZipFile.OpenAsync(tempPath, ZipArchiveMode.Create, cancellationToken);

        logger.LogInformation(
            "Creating RAA {TargetPath} via {TempPath}, staging in {RecoveryDirectory}.",
            targetPath,
            tempPath,
            recoveryDirectory);

        return new RaaArchiveWriter(targetPath, tempPath, recoveryDirectory, archive, logger);
    }

    /// <summary>
    /// Stages <paramref name="data"/> as a file in the recovery folder and adds
    /// it to the archive. Returns the entry name actually used, which differs
    /// from <paramref name="entryName"/> when that name was already taken.
    /// </summary>
    public async Task<string> AddMeasurement(
        string entryName,
        byte[] data,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryName);
        ArgumentNullException.ThrowIfNull(data);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var uniqueName = EnsureUniqueEntryName(entryName);
        var stagedFile = Path.Combine(RecoveryDirectory, uniqueName);
        await File.WriteAllBytesAsync(stagedFile, data, cancellationToken);
        await _archive.CreateEntryFromFileAsync(stagedFile, uniqueName, CompressionLevel.SmallestSize, cancellationToken);
        EntryCount++;
        return uniqueName;
    }

    /// <summary>
    /// Closes the archive and publishes it at the target path. Only after this
    /// returns is the export guaranteed to exist at its final location.
    /// If publishing fails, the temp file and the staged measurements are left
    /// in place.
    /// </summary>
    public async Task Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _archive.DisposeAsync();

        _committed = true;
        File.Move(_tempPath, _targetPath, overwrite: true);

        _logger.LogInformation(
            "RAA file created: {TargetPath} ({EntryCount} measurements).",
            _targetPath,
            EntryCount);

        TryDeleteDirectory(RecoveryDirectory, _logger);
    }

    /// <summary>
    /// Releases the partially written temp file unless the archive was
    /// committed. Safe to call after any outcome; it never throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_committed)
        {
            return;
        }

        try
        {
            await _archive.DisposeAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Closing the incomplete RAA archive {TempPath} failed.",
                _tempPath);
        }

        TryDeleteFile(_tempPath, _logger);

        if (EntryCount > 0)
        {
            _logger.LogError(
                "RAA export of {TargetPath} did not complete. {EntryCount} staged measurements remain in {RecoveryDirectory}.",
                _targetPath,
                EntryCount,
                RecoveryDirectory);
        }
        else
        {
            TryDeleteDirectory(RecoveryDirectory, _logger);
        }
    }

    /// <summary>
    /// Returns <paramref name="entryName"/> unchanged or, when an entry with
    /// the same name already exists, a numbered variant.
    /// </summary>
    private string EnsureUniqueEntryName(string entryName)
    {
        if (_entryNames.Add(entryName))
        {
            return entryName;
        }

        var baseName = Path.GetFileNameWithoutExtension(entryName);
        var extension = Path.GetExtension(entryName);
        for (var suffix = 2;; suffix++)
        {
            var candidate = $"{baseName}_{suffix}{extension}";
            if (_entryNames.Add(candidate))
            {
                _logger.LogWarning(
                    "Duplicate RAA entry name {EntryName}, stored as {Candidate} instead.",
                    entryName,
                    candidate);
                return candidate;
            }
        }
    }

    private static string CreateRecoveryDirectory(string recoveryRoot)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(recoveryRoot, stamp);

        for (var suffix = 2; Directory.Exists(path); suffix++)
        {
            path = Path.Combine(recoveryRoot, $"{stamp}-{suffix}");
        }

        Directory.CreateDirectory(path);
        return path;
    }

    private static void CleanUpStaleTempFiles(string directory, ILogger logger)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.raa" + TempExtension))
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > StaleTempAge)
                {
                    File.Delete(file);
                    logger.LogInformation("Removed stale export leftover {File}.", file);
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning("Could not clean up stale export leftovers in {Directory}: {Message}", directory, exception.Message);
        }
    }

    private static void TryDeleteFile(string path, ILogger logger)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                "Could not remove the incomplete archive {Path}: {Message}",
                path,
                exception.Message);
        }
    }

    private static void TryDeleteDirectory(string path, ILogger logger)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                "Could not remove the export staging directory {Path}: {Message}",
                path,
                exception.Message);
        }
    }
}
