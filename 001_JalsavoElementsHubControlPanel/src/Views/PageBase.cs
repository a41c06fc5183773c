using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;

namespace Jalsavo.ElementsHub.ControlPanel.Views
{
    /// <summary>
    /// Code-behind base for every shell page: the page header (Start/Stop/Restart,
    /// OpenAPI, Expert mode, open-folder), common handlers bound from XAML, the
    /// platform browse/copy affordances, and typed access to the shell VM.
    /// </summary>
    public abstract class PageBase : UserControl
    {
        /// <summary>
        /// The cast assumes the running Application is always this app's App; any other
        /// Application.Current throws here.
        /// </summary>
        protected static App App => (App)Application.Current!;
        protected ShellViewModel? Shell => DataContext as ShellViewModel;

        /// <summary>
        /// These handlers are async void because Avalonia event handlers must return void; an
        /// exception thrown by the awaited call is not returned to the caller.
        /// </summary>
        protected async void OnStart(object? sender, RoutedEventArgs e) => await App.StartHubAsync();
        protected async void OnStop(object? sender, RoutedEventArgs e) => await App.StopHubAsync();
        protected async void OnRestart(object? sender, RoutedEventArgs e) => await App.RestartHubAsync();

        /// <summary>Header link: the active hub's OpenAPI front page (swagger/).</summary>
        protected void OnOpenApiDocs(object? sender, RoutedEventArgs e) => App.OpenInBrowser("swagger/");

        /// <summary>Expert mode - the existing web app in the browser.</summary>
        protected void OnOpenExpertMode(object? sender, RoutedEventArgs e) => App.OpenInBrowser("app");

        protected void OnOpenLogFolder(object? sender, RoutedEventArgs e) => App.OpenLogFolder();

        /// <summary>Help link in the page header - the user manual, language-aware.</summary>
        protected void OnOpenManual(object? sender, RoutedEventArgs e) => OpenExternal(ManualUrl);

        /// <summary>
        /// Any language other than "de" falls back to the English manual.
        /// </summary>
        private static string ManualUrl => "https://www.instrument-vendor.example/manuals/"
            + (Loc.Current == "de" ? "de" : "en") + "/elements-hub.html";

        protected void OnGoToConsole(object? sender, RoutedEventArgs e)
        {
            if (Shell is { } shell) shell.SelectedPage = ShellPage.Console;
        }

        /// <summary>Copy icon next to the URL (expert mode only) - copies the bare URL.</summary>
        protected async void OnCopyUrl(object? sender, RoutedEventArgs e)
        {
            // Copying happens only while the shell is attached and shows the URL, so a page
            // without a ShellViewModel copies nothing.
            if (Shell is { ShowUrl: true } shell)
                await CopyAsync(shell.UrlText);
        }

        protected async Task CopyAsync(string text)
        {
            // A control not yet attached to a window has no TopLevel, and then the copy is
            // skipped.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(text);
        }

        /// <summary>
        /// UseShellExecute lets the OS open a URL or folder with its default handler instead of
        /// treating it as an executable.
        /// </summary>
        protected static void OpenExternal(string target) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
    }
}
