/*
 * Polls the keyboard in the background and passes each key press, read without echo, to the hotkey
 * service; before polling it logs the list of registered hotkeys once. It does nothing without an
 * interactive console. The loop ends when the host stops, or quietly when console input proves
 * unavailable or closed. Any other error is logged and polling continues.
 */
using Microsoft.Extensions.Hosting;
namespace Jalsavo.ElementsHub.Business.Core.Hotkeys
{
    public class ConsoleHotkeysHostedService : BackgroundService
    {
        private IHotkeyService _hotkeyService;

        public ConsoleHotkeysHostedService(IHotkeyService hotkeyService)
        {
            _hotkeyService = hotkeyService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Redirected input or a non-interactive session ends the service at once, so no
            // hotkeys are listed or handled.
            if (!HasInteractiveConsole())
                return;

            var hotkeys = _hotkeyService.GetRegisteredHotkeys().ToList();
            // Ctrl+C is only added to the printed list, not registered as a handler; the -15 pads
            // the key label to a 15-character column.
            hotkeys.Add($"{"Ctrl+C",-15}Shut down application.");
            if (hotkeys.Count > 0)
                SeltaVex.Logger.RLog.Info("Console hotkeys:\n    {hotkeys}", string.Join("\n    ", hotkeys));

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Checking KeyAvailable first keeps ReadKey from blocking, so the loop stays
                    // responsive to cancellation.
                    if (Console.KeyAvailable)
                    {
                        var key = Console.ReadKey(intercept: true);
                        bool handled = _hotkeyService.TryHandle(key);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Console input unavailable (e.g. when the app is started as a service or inside IIS).
                    return;
                }
                catch (IOException)
                {
                    // Console input stream was closed while we were waiting.
                    return;
                }
                catch (Exception ex)
                {
                    SeltaVex.Logger.RLog.Warning(ex, "Console hotkeys loop error.");
                }

                // A stop request during the delay throws OperationCanceledException, which ends
                // the method before the loop condition is checked again.
                await Task.Delay(100, stoppingToken);
            }
        }

        private static bool HasInteractiveConsole()
        {
            try
            {
                return Environment.UserInteractive && !Console.IsInputRedirected;
            }
            catch
            {
                return false;
            }
        }
    }
}
