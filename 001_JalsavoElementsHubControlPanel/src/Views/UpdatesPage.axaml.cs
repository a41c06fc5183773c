using Avalonia.Interactivity;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

// Shows the installed ElementsHub version and whether a newer update is available,
// and lets you install / check for updates.
public partial class UpdatesPage : PageBase
{
    public UpdatesPage()
    {
        // InitializeComponent loads the XAML that wires OnInstall and OnCheck.
        InitializeComponent();
    }

    /// <summary>
    /// async void is required by the Click signature; the pattern check skips the call while Shell
    /// is null, so clicks then do nothing.
    /// </summary>
    private async void OnInstall(object? sender, RoutedEventArgs e)
    {
        if (Shell is { } s) await s.InstallUpdateAsync();
    }

    private async void OnCheck(object? sender, RoutedEventArgs e)
    {
        if (Shell is { } s) await s.CheckForUpdatesAsync();
    }
}
