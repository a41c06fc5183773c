using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components.Web.Virtualization;
namespace CorUI.Controls;

/// <summary>
/// Snapshot of a <see cref="NavigationSplitView"/> layout state, available via a
/// <see cref="NavigationSplitView.ChildContent"/> render-fragment lambda.
/// All callbacks re-route through the owning <see cref="NavigationSplitView"/>.
/// </summary>
public record NavigationSplitViewContext(NavigationSplitView Owner)
{
    /// <summary>
    /// Each property reads the owner on every access, so a held context reports the owner's current
    /// state. Record equality compares only Owner, so two contexts for the same view stay equal
    /// after its state changes.
    /// </summary>
    public bool IsSmallScreen => Owner.IsSmallScreen;

    public bool HasPrimarySidebar => Owner.HasPrimarySidebar;
    public bool IsPrimaryCollapsed => Owner.PrimarySidebarCollapsed;
    public float PrimaryWidth => Owner.PrimarySidebarWidth;
    public EventCallback<bool> PrimaryCollapsedChanged => Owner.PrimaryCollapsedChanged;
    public RenderFragment? PrimaryIcon => Owner.PrimarySidebarIcon;
    public RenderFragment? PrimaryContent => Owner.PrimarySidebar;
    public RenderFragment? ToolbarNavigationButton => Owner.ToolbarNavigationButton;

    public bool HasSecondarySidebar => Owner.HasSecondarySidebar;
    public bool IsSecondaryCollapsed => Owner.SecondarySidebarCollapsed;
    public float SecondaryWidth => Owner.SecondarySidebarWidth;
    public EventCallback<bool> SecondaryCollapsedChanged => Owner.SecondaryCollapsedChanged;
    public RenderFragment? SecondaryIcon => Owner.SecondarySidebarIcon;
    public RenderFragment? SecondaryContent => Owner.SecondarySidebar;

    public string? PrimaryLabel => Owner.PrimarySidebarLabel;
    public string? SecondaryLabel => Owner.SecondarySidebarLabel;
    public bool MobileDrawers => Owner.MobileDrawers;
    public bool IsPrimaryDrawerOpen => Owner.PrimaryDrawerOpen;
    public bool IsSecondaryDrawerOpen => Owner.SecondaryDrawerOpen;

    /// <summary>Sets the collapsed state for the given pane.</summary>
    public Task SetCollapsed(NavigationSplitViewPane pane, bool collapsed)
        => Owner.SetCollapsed(pane, collapsed);

    /// <summary>Toggles the collapsed state for the given pane.</summary>
    public Task Toggle(NavigationSplitViewPane pane)
        => Owner.Toggle(pane);

    /// <summary>Toggles the mobile drawer for the given pane. No-op outside small-screen mode.</summary>
    public Task ToggleDrawer(NavigationSplitViewPane pane)
        => Owner.ToggleDrawer(pane);

    /// <summary>Closes any open mobile drawer.</summary>
    public Task CloseDrawers()
        => Owner.CloseDrawers();
}
