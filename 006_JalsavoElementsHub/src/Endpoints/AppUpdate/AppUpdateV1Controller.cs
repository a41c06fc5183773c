/*
 * Exposes the app-update service over HTTP. The GET runs an update check before reporting status.
 * The POST runs one chosen step. Download and ApplyAndRestart depend on state left by earlier
 * calls, so a client has to check, then download, then apply, and out-of-order requests are
 * refused. Both endpoints return the same status snapshot, built from the service's properties.
 */
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.AppUpdate;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.SeltaVex.Services.Version;

namespace Jalsavo.ElementsHub.Endpoints.AppUpdate
{
    [ApiController]
    [ApiVersion("1.0")]
    [Tags("AppUpdates")]
    [Route("v{version:apiVersion}/app-updates")]
    public class AppUpdateV1Controller(IAppUpdateService appUpdateService, IVersionService versionService) : ControllerBase
    {
        private IAppUpdateService AppUpdateService { get; } = appUpdateService;
        private IVersionService VersionService { get; } = versionService;

        /// <summary>
        /// Checks for available updates and gets the current update info.
        /// </summary>
        [Route("info")]
        [HttpGet]
        [ProducesResponseType(typeof(AppUpdateInfoDtoV1), 200, "application/json")]
        [Log]
        public async Task<IActionResult> GetUpdateInfo()
        {
            await AppUpdateService.CheckForUpdates();
            return Ok(BuildInfoDto());
        }

        /// <summary>
        /// Performs the specified update action.
        /// </summary>
        [Route("action")]
        [HttpPost]
        [ProducesResponseType(typeof(AppUpdateInfoDtoV1), 200, "application/json")]
        [Log]
        public async Task<IActionResult> ApplyUpdate(AppUpdateActions action)
        {
            // Every action except Check needs NewVersion to be set. A Download sent while it is
            // null gets a 400 without the service being called.
            if (action != AppUpdateActions.Check && AppUpdateService.NewVersion == null)
            {
                return BadRequest(
                    "There is no new version available for update. Have you performed the update check first?");
            }

            // Applying requires a finished download. The response is 424 Failed Dependency because
            // an earlier step is missing, not because the request itself is malformed.
            if (action == AppUpdateActions.ApplyAndRestart && !AppUpdateService.UpdateDownloaded)
            {
                return StatusCode(424, "Update is not downloaded. Please download the update first.");
            }

            switch (action)
            {
                case AppUpdateActions.Check:
                    await AppUpdateService.CheckForUpdates();
                    break;
                case AppUpdateActions.Download:
                    await AppUpdateService.DownloadUpdate();
                    break;
                case AppUpdateActions.ApplyAndRestart:
                    await AppUpdateService.ApplyUpdate();
                    break;
                // Handles any action value the switch does not name, for example an undefined
                // number bound from the request.
                default:
                    return BadRequest($"Unknown action \"{action}\".");
            }

            return Ok(BuildInfoDto());
        }

        private AppUpdateInfoDtoV1 BuildInfoDto()
        {
            // The snapshot is read after the action finishes, so it reflects results such as a
            // completed download. AvailableVersion falls back to "-" when NewVersion is null.
            return new AppUpdateInfoDtoV1
            {
                CurrentVersion = VersionService.GetCurrentVersion(),
                AvailableVersion = AppUpdateService.NewVersion?.TargetFullRelease.Version.ToFullString() ?? "-",
                UpdateAvailable = AppUpdateService.UpdateAvailable,
                UpdateDownloaded = AppUpdateService.UpdateDownloaded,
                PendingRestart = AppUpdateService.PendingRestart,
                Installed = AppUpdateService.Installed,
                Portable = AppUpdateService.Portable,
            };
        }
    }
}
