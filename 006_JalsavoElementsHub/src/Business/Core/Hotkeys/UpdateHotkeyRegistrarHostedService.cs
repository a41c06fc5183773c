/*
 * Offers Ctrl+Shift+U only when the update service says the app can be updated. Pressing it checks
 * for an update, downloads it unless it is already downloaded, then applies it, awaiting each step
 * in turn. Any exception stops the sequence and is logged as an error, so the handler never
 * faults.
 */
using Microsoft.Extensions.Hosting;
using Jalsavo.ElementsHub.Base.AppUpdate;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Business.Core.Hotkeys
{
    public class UpdateHotkeyRegistrarHostedService : IHostedService
    {
        private IHotkeyService _hotkeyService;
        private IAppUpdateService _appUpdateService;

        public UpdateHotkeyRegistrarHostedService(IHotkeyService hotkeys, IAppUpdateService appUpdateService)
        {
            _hotkeyService = hotkeys;
            _appUpdateService = appUpdateService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // CanBeUpdated is read once at start; when it is false the hotkey is neither
            // registered nor listed.
            if (!_appUpdateService.CanBeUpdated)
                return Task.CompletedTask;

            _hotkeyService.RegisterHotkey(ConsoleKey.U, ConsoleModifiers.Shift | ConsoleModifiers.Control, TriggerUpdate, "Start update (check, download, apply, and restart)");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private async Task TriggerUpdate()
        {
            try
            {
                // A negative check ends the sequence, so nothing is downloaded or applied.
                if (!await _appUpdateService.CheckForUpdates())
                {
                    RLog.Info("No update available.");
                    return;
                }

                // If already downloaded, skip directly to apply.
                if (!_appUpdateService.UpdateDownloaded)
                {
                    await _appUpdateService.DownloadUpdate();
                }

                // Apply is reached only after a positive check and a download that either just
                // finished or was already done.
                await _appUpdateService.ApplyUpdate();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Update process failed.");
            }
        }
    }
}
