/*
 * Registers Ctrl+Shift+H when the host starts. Pressing it builds a check run with USB controller,
 * minimum memory and free memory checks, runs it, and logs one line per result. Passed results are
 * logged as info and all others as warnings. Every failure is caught and logged as an error, so
 * the handler itself does not fault. Stopping the host leaves the registration in place.
 */
using Microsoft.Extensions.Hosting;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.SystemCheck;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;
namespace Jalsavo.ElementsHub.Business.Core.Hotkeys
{
    public class SystemCheckHotkeyRegistrarHostedService : IHostedService
    {
        private IHotkeyService _hotkeyService;
        private ISystemCheckService _systemCheckService;

        public SystemCheckHotkeyRegistrarHostedService(IHotkeyService hotkeys, ISystemCheckService systemCheckService)
        {
            _hotkeyService = hotkeys;
            _systemCheckService = systemCheckService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The hotkey matches only when exactly Control and Shift are held, because the
            // modifiers are compared as given.
            _hotkeyService.RegisterHotkey(ConsoleKey.H, ConsoleModifiers.Shift | ConsoleModifiers.Control, TriggerSystemCheck, "Run system health checks");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private async Task TriggerSystemCheck()
        {
            try
            {
                RLog.Info("Running system checks...");
                SystemCheckRun checkRun = _systemCheckService.SpawnSystemCheckRun();
                _systemCheckService.AddCheck(checkRun, typeof(UsbControllerVersion3AvailableCheck), null, "USB Controller Version 3");
                // Option values are strings, and each check class decides how to read "minimum".
                _systemCheckService.AddCheck(checkRun, typeof(MinimumMemoryCheck), new SystemCheckOptions()
                {
                    Options ={
                    {"minimum", "8"}
                }
                }, "Minimum Memory");
                // Only this check sets ErrorIsWarning, and the USB check is given null options.
                _systemCheckService.AddCheck(checkRun, typeof(FreeMemoryCheck), new SystemCheckOptions()
                {
                    ErrorIsWarning = true,
                    Options ={
                    {"minimum", "2"}
                }
                }, "Free Memory");
                // Results are read only after RunChecks has been awaited.
                await _systemCheckService.RunChecks(checkRun);
                RLog.Info("System checks finished.");
                foreach (var res in checkRun.Results)
                {
                    // Any status other than Passed is logged as a warning.
                    Action<string> logTypeFunc = res.Status == SystemCheckStatus.Passed
                        ? message => RLog.Info(message)
                        : message => RLog.Warning(message);
                    // The name is right-aligned in 20 characters, so "Free Memory" becomes nine
                    // spaces, then the name, then " - ".
                    string resultText = $"{res.Check.Name,20} - ";
                    // Status emoji in Details become "OK: "/"NOK:" text; if Details is null,
                    // appending it adds nothing and the line ends after the dash.
                    resultText += res.Details?.Replace("☑️", "OK: ").Replace("❌", "NOK:");
                    logTypeFunc(resultText);
                }
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "System check failed.");
            }
        }
    }
}
