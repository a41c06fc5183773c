using Avalonia.Markup.Xaml;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

public class DevicesPage : PageBase
{
    public DevicesPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML, leaving the page without its markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
