/*
 * Holds the required current version, an optional available version, and flags for update,
 * download, restart, portable and installed states.
 */
namespace Jalsavo.ElementsHub.Endpoints.AppUpdate;

public class AppUpdateInfoDtoV1
{
	public required string CurrentVersion { get; init; }
	public string AvailableVersion { get; init; }
	public bool UpdateAvailable { get; init; }
	public bool UpdateDownloaded { get; init; }
	public bool PendingRestart { get; init; }
	public bool Portable { get; init; }
	public bool Installed { get; init; }
}
