/*
 * Main window that sets its sidebar's "mica" class when opened, passes its visibility to a
 * ShellViewModel data context, and hides itself on close unless the app is quitting.
 */
using Avalonia;
using Avalonia.Controls;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;
namespace Jalsavo.ElementsHub.ControlPanel.Views;

public partial class MainWindow : Window {
    public MainWindow()
    {
        this.InitializeComponent();
    }

    private static App App => (App)Avalonia.Application.Current!;

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // The class is set only here, on open, so a later change in transparency level leaves it
        // as it was.
        Sidebar.Classes.Set("mica", ActualTransparencyLevel == WindowTransparencyLevel.Mica);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsVisibleProperty && DataContext is ShellViewModel vm)
            vm.IsWindowVisible = IsVisible;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing the window only hides it unless the app is quitting.
        if (!App.IsQuitting)
        {
            // Cancelling keeps the window open so Hide can leave it ready to be shown again.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
