/*
 * Keeps a hardware licence file in the settings folder's "licenses" subfolder.
 * SeedFromInstallation copies a matching file from an installation's "license" folder, and Refresh
 * downloads through LicenseUpdater into the same path. Refresh and WaitForRefresh share one
 * lock-guarded task, so only one download runs at a time and callers can wait on it with a time
 * limit.
 */
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public sealed class HardwareLicenceStore
{
    private const string _installedLicenceSearchPattern = "license_RIL_full*.dat";

    private readonly LicenseUpdater _updater;
    private readonly object _refreshGate;
    /// <summary>
    /// Holds the latest download task; it stays null until Refresh is first called.
    /// </summary>
    private Task<bool>? _refresh;

    public HardwareLicenceStore(string settingsPath)
    {
        _updater = new LicenseUpdater();
        _refreshGate = new object();

        LicenceDirectory = Path.Combine(settingsPath, "licenses");
    }

    public string LicenceDirectory { get; }

    public string LicenceFile => Path.Combine(LicenceDirectory, "license_RIL_full.dat");

    public bool HasLicence => File.Exists(LicenceFile);

    public void SeedFromInstallation(string halconRoot)
    {
        #region Logic
        try
        {
            Directory.CreateDirectory(LicenceDirectory);

            var directory = Path.Combine(halconRoot, "license");
            if (Directory.Exists(directory) is false)
                return;

            var candidate = new DirectoryInfo(directory)
                .GetFiles(_installedLicenceSearchPattern)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault();
            if (candidate is null)
                return;

            var current = new FileInfo(LicenceFile);
            // An existing copy is kept unless the candidate is both strictly newer and strictly
            // larger. When no file exists yet, the newest candidate is always copied.
            if (current.Exists && (candidate.LastWriteTimeUtc <= current.LastWriteTimeUtc || candidate.Length <= current.Length))
                return;

            candidate.CopyTo(LicenceFile, overwrite: true);
            RLog.Info("Seeded the hardware licence from {Source}.", candidate.FullName);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so seeding never throws to the caller.
            RLog.Error(ex, "Seeding the hardware licence from the installation directory failed.");
        }
        #endregion
    }

    public Task<bool> Refresh()
    {
        #region Logic
        lock (_refreshGate)
        {
            // A download that is still running is shared with this caller. A finished one, whether
            // it succeeded or failed, is replaced by a fresh attempt.
            if (_refresh is { IsCompleted: false })
                return _refresh;

            _refresh = Download();
            return _refresh;
        }
        #endregion
    }

    public async Task WaitForRefresh(TimeSpan timeout)
    {
        #region Logic
        Task<bool>? refresh;
        lock (_refreshGate)
        {
            refresh = _refresh;
        }

        // There is nothing to wait for when Refresh was never called or its task has already
        // ended.
        if (refresh is null || refresh.IsCompleted)
            return;

        try
        {
            // On timeout only the wait stops; the download keeps running and stays in _refresh.
            await refresh.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            RLog.Warning("The hardware licence download did not finish within {Timeout}. Starting the kernel with the licence on disk.", timeout);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Waiting for the hardware licence download failed.");
        }
        #endregion
    }

    private async Task<bool> Download()
    {
        #region Logic
        // Yielding moves the directory work and the download to after Download returns its task,
        // which keeps that work outside the lock in Refresh.
        await Task.Yield();

        try
        {
            Directory.CreateDirectory(LicenceDirectory);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Unable to create {Directory} for the hardware licence.", LicenceDirectory);
            return false;
        }

        return await _updater.DownloadLatestLicenseFile(LicenceFile);
        #endregion
    }
}
