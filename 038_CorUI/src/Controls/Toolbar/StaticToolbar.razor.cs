/*
 * Decides whether the toolbar reserves space for window buttons: it does when there is no
 * split-view context, no primary sidebar, or a collapsed primary sidebar.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls.Toolbar;

public partial class StaticToolbar : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [CascadingParameter] public NavigationSplitViewContext? SplitViewContext { get; set; }

    private bool ReserveSpaceForWindowButtons =>
        SplitViewContext is null
        ? true
        :
        (SplitViewContext?.HasPrimarySidebar == false
        || SplitViewContext?.IsPrimaryCollapsed == true);
}
