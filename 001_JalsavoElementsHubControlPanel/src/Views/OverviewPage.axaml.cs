/*
 * Builds the overview page and marks its Pulse and Dot elements "still" when system animations are
 * off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.Services;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

public partial class OverviewPage : PageBase
{
    public OverviewPage()
    {
        // Runs first because Pulse and Dot are set only once the markup loads.
        InitializeComponent();

        // Reduced motion: the calm statuses stay, the pulse stops.
        if (!SystemMotion.AnimationsEnabled)
        {
            Pulse.Classes.Add("still");
            Dot.Classes.Add("still");
        }
    }
}
