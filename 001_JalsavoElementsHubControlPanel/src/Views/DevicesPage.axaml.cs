/*
 * Builds the devices page view, loading its Avalonia markup on construction.
 */
namespace Jalsavo.ElementsHub.ControlPanel.Views;

public partial class DevicesPage : PageBase
{
    public DevicesPage()
    {
        InitializeComponent();
    }
}
