using System.Diagnostics;
using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.Helpers;

public static class AppExtensions
{
    /// <summary>
    /// Opens the user manual in the browser, in German for German and in English otherwise.
    /// </summary>
    public static Task OpenManualAsync(this App app) => Task.Run(() =>
        Process.Start(new ProcessStartInfo("https://www.instrument-vendor.example/manuals/"
            + (Loc.Current == "de" ? "de" : "en") + "/elements-hub.html") { UseShellExecute = true }));
}
