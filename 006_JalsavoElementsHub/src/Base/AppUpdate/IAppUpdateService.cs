/*
 * Declares the app update contract: read-only state flags, the found version as a Velopack
 * UpdateInfo, and three async steps (check, download, apply), each reporting success as a bool.
 */
using System.Threading.Tasks;
using Velopack;

namespace Jalsavo.ElementsHub.Base.AppUpdate;

/// <summary>
/// Interface of <see cref="AppUpdateService"/>.
/// </summary>
public interface IAppUpdateService
{
  UpdateInfo NewVersion { get; }

  bool Portable { get; }

  bool Installed { get; }

  bool UpdateDownloaded { get; }

  bool UpdateAvailable { get; }

  bool PendingRestart { get; }

  bool CanBeUpdated { get; }

  Task<bool> CheckForUpdates();

  Task<bool> DownloadUpdate();

  Task<bool> ApplyUpdate();
}
