/*
 * Forwards each Diagnostics page button click to the shell's diagnostics service and does nothing
 * when no shell is attached.
 */
using Avalonia.Interactivity;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

public partial class DiagnosticsPage : PageBase
{
    public DiagnosticsPage()
    {
        InitializeComponent();
    }

    private void OnOpenSymmetron(object? sender, RoutedEventArgs e) =>
        Shell?.Diagnostics.OpenSymmetron();

    private async void OnDownloadSymmetron(object? sender, RoutedEventArgs e)
    {
        // The property pattern captures Shell once in a local, so the awaited call runs on that
        // same non-null instance.
        if (Shell is { } shell)
            await shell.Diagnostics.DownloadSymmetronAsync();
    }

    /// <summary>
    /// Like the other handlers, this is a silent no-op while Shell is null.
    /// </summary>
    private void OnCancelDownload(object? sender, RoutedEventArgs e) =>
        Shell?.Diagnostics.CancelDownload();

    private async void OnRunChecks(object? sender, RoutedEventArgs e)
    {
        if (Shell is { } shell)
            await shell.Diagnostics.RunChecksAsync();
    }
}
