/*
 * Avalonia page code-behind whose constructor only loads the page's AXAML markup via
 * InitializeComponent.
 */
using Avalonia.Controls;
using FluentIcons.Common;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

public partial class LicencesPage : PageBase
{
    public LicencesPage() => InitializeComponent();
}
