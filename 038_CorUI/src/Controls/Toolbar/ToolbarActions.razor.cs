/*
 * Renders a toolbar's action strip that adapts to an optional cascaded split-view context and an
 * optional cascaded dialog handle. Navigation and primary-sidebar controls come before the
 * caller's child content, and secondary-sidebar controls and a dialog close button come after it.
 * The child content is wrapped in a cascading overflow context that descendants read. Clicks are
 * routed back into the split-view context or the dialog handle, and each handler finishes at once
 * when that target is null.
 */
using System;
using System.Threading.Tasks;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls.Toolbar
{
    public class ToolbarActions : ComponentBase
    {
        /// <summary>
        /// Added as a bare attribute to each element this component builds itself; child components
        /// and passed-in fragments do not receive it, so any new element added here needs it too.
        /// </summary>
        private const string ScopeAttribute = "b-wvsjfvc2qu";

        /// <summary>
        /// Caller's actions, rendered between the leading navigation controls and the trailing
        /// secondary and close buttons, inside the overflow cascade.
        /// </summary>
        [Parameter] public RenderFragment? ChildContent { get; set; }
        /// <summary>
        /// Used as both the aria-label and the title of the dialog close button.
        /// </summary>
        [Parameter] public string CloseLabel { get; set; } = "Close";
        /// <summary>
        /// The close button renders only when this is true and a Dialog handle is also cascaded.
        /// </summary>
        [Parameter] public bool ShowDialogClose { get; set; }
        /// <summary>
        /// When false, this hides only the drawer toggle buttons used in MobileDrawers mode; the
        /// inline reopen buttons still render.
        /// </summary>
        [Parameter] public bool ShowDrawerToggles { get; set; } = true;
        /// <summary>
        /// Named cascade; it stays null outside a dialog, which suppresses the close button.
        /// </summary>
        [CascadingParameter(Name = "Dialog")] public DialogHandle? DialogHandle { get; set; }
        /// <summary>
        /// Null outside a split view, in which case only the child content and the close button can
        /// render.
        /// </summary>
        [CascadingParameter] public NavigationSplitViewContext? SplitViewContext { get; set; }

        /// <summary>
        /// One instance for the component's lifetime, cascaded as a fixed value so every descendant
        /// shares the same object.
        /// </summary>
        private readonly ToolbarOverflowContext _overflowContext = new();

        private bool ReserveSpaceForWindowButtons => SplitViewContext?.HasPrimarySidebar == false ||
                                                     SplitViewContext?.IsPrimaryCollapsed == true;

        /// <summary>
        /// Builder sequence numbers must stay fixed literals, unique per call site, because the
        /// renderer diffs by them; the nested lambdas continue the same numbering without overlap.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Read once so every branch sees the same cascaded value during this render.
            var context = SplitViewContext;

            // A custom primary icon is used only when a primary sidebar exists and supplies one;
            // otherwise a Lucide panel-left icon is built. The same fragment is reused by the
            // inline button, the drawer toggle and the mobile menu.
            RenderFragment primaryNavIcon = context is { HasPrimarySidebar: true, PrimaryIcon: not null }
                ? context.PrimaryIcon
                : iconBuilder =>
                {
                    iconBuilder.OpenComponent<LucideIcon>(0);
                    iconBuilder.AddComponentParameter(1, "Name", "panel-left");
                    iconBuilder.CloseComponent();
                };

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "toolbar-actions");
            builder.AddAttribute(4, ScopeAttribute);

            // The mobile copy of the navigation button is always emitted; a desktop copy is added
            // only while the primary pane is collapsed.
            if (context?.ToolbarNavigationButton != null)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "mobile-only toolbar-navigation-button");
                builder.AddAttribute(7, ScopeAttribute);
                builder.AddContent(8, context.ToolbarNavigationButton);
                builder.CloseElement();

                if (context.IsPrimaryCollapsed)
                {
                    builder.OpenElement(9, "div");
                    builder.AddAttribute(10, "class", "desktop-only toolbar-navigation-button");
                    builder.AddAttribute(11, ScopeAttribute);
                    builder.AddContent(12, context.ToolbarNavigationButton);
                    builder.CloseElement();
                }
            }

            // Inline reopen button. Its class depends on drawer mode: MobileDrawers true gives
            // "nav icon nsv-primary-inline-only", false gives "nav icon desktop-only".
            if (context is { IsPrimaryCollapsed: true, HasPrimarySidebar: true })
            {
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "nav icon " + (context.MobileDrawers ? "nsv-primary-inline-only" : "desktop-only"));
                // Clicking uncollapses the primary pane through the context.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPrimarySidebar));
                builder.AddAttribute(16, "aria-label", context.PrimaryLabel);
                builder.AddAttribute(17, "title", context.PrimaryLabel);
                builder.AddAttribute(18, ScopeAttribute);
                builder.AddContent(19, primaryNavIcon);
                builder.CloseElement();
            }

            if (context != null)
            {
                // In drawer mode a toggle button is shown, gated by ShowDrawerToggles. Otherwise a
                // mobile-only menu listing the context's PrimaryContent renders whenever a context
                // exists, without checking HasPrimarySidebar.
                if (context.MobileDrawers)
                {
                    if (context.HasPrimarySidebar && ShowDrawerToggles)
                    {
                        builder.OpenElement(20, "button");
                        builder.AddAttribute(21, "class", "nav icon nsv-primary-drawer-only");
                        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePrimaryDrawer));
                        builder.AddAttribute(23, "aria-label", context.PrimaryLabel);
                        builder.AddAttribute(24, "title", context.PrimaryLabel);
                        builder.AddAttribute(25, ScopeAttribute);
                        builder.AddContent(26, primaryNavIcon);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "mobile-only");
                    builder.AddAttribute(29, ScopeAttribute);
                    builder.OpenComponent<Menu>(30);
                    builder.AddComponentParameter(31, "CloseOnClick", true);
                    builder.AddComponentParameter(32, "IconButton", true);
                    builder.AddComponentParameter(33, "ButtonClass", "nav");
                    builder.AddAttribute(34, "MenuButton", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.AddContent(35, primaryNavIcon);
                    }));
                    builder.AddAttribute(36, "MenuContent", (RenderFragment)(contentBuilder =>
                    {
                        // This reads the property again when the menu content renders, rather than
                        // using the captured local.
                        contentBuilder.AddContent(37, SplitViewContext!.PrimaryContent);
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            // With IsFixed, descendants receive the instance once and are not re-rendered through
            // the cascade. Changes inside the context must therefore be signalled by the context
            // itself, as the overflow button does through Changed.
            builder.OpenComponent<CascadingValue<ToolbarOverflowContext>>(38);
            builder.AddComponentParameter(39, "Value", _overflowContext);
            builder.AddComponentParameter(40, "IsFixed", true);
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(childBuilder =>
            {
                childBuilder.AddContent(42, ChildContent);
            }));
            builder.CloseComponent();

            // The secondary reopen button mirrors the primary one, falling back to a panel-right
            // icon.
            if (context is { HasSecondarySidebar: true, IsSecondaryCollapsed: true })
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "nav icon " + (context.MobileDrawers ? "nsv-secondary-inline-only" : "desktop-only"));
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSecondarySidebar));
                builder.AddAttribute(46, "aria-label", context.SecondaryLabel);
                builder.AddAttribute(47, "title", context.SecondaryLabel);
                builder.AddAttribute(48, ScopeAttribute);
                if (context.SecondaryIcon != null)
                {
                    builder.AddContent(49, context.SecondaryIcon);
                }
                else
                {
                    builder.OpenComponent<LucideIcon>(50);
                    builder.AddComponentParameter(51, "Name", "panel-right");
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            // This drawer toggle does not depend on collapse state, unlike the reopen button
            // above.
            if (context is { HasSecondarySidebar: true, MobileDrawers: true } && ShowDrawerToggles)
            {
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "class", "nav icon nsv-secondary-drawer-only");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSecondaryDrawer));
                builder.AddAttribute(55, "aria-label", context.SecondaryLabel);
                builder.AddAttribute(56, "title", context.SecondaryLabel);
                builder.AddAttribute(57, ScopeAttribute);
                if (context.SecondaryIcon != null)
                {
                    builder.AddContent(58, context.SecondaryIcon);
                }
                else
                {
                    builder.OpenComponent<LucideIcon>(59);
                    builder.AddComponentParameter(60, "Name", "panel-right");
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            if (ShowDialogClose && DialogHandle != null)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "nav icon close-button");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
                builder.AddAttribute(64, "aria-label", CloseLabel);
                builder.AddAttribute(65, "title", CloseLabel);
                builder.AddAttribute(66, ScopeAttribute);
                builder.OpenComponent<LucideIcon>(67);
                builder.AddComponentParameter(68, "Name", "x");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Closes the outer toolbar-actions div; every element opened above must already be
            // closed by this point.
            builder.CloseElement();
        }

        /// <summary>
        /// SetCollapsed with false opens the pane. A null context yields a completed task so the
        /// EventCallback still has something to await.
        /// </summary>
        private Task OpenPrimarySidebar()
            => SplitViewContext?.SetCollapsed(NavigationSplitViewPane.Primary, false) ?? Task.CompletedTask;

        private Task OpenSecondarySidebar()
            => SplitViewContext?.SetCollapsed(NavigationSplitViewPane.Secondary, false) ?? Task.CompletedTask;

        /// <summary>
        /// Drawers toggle rather than being set, so repeated clicks alternate between open and
        /// closed.
        /// </summary>
        private Task TogglePrimaryDrawer()
            => SplitViewContext?.ToggleDrawer(NavigationSplitViewPane.Primary) ?? Task.CompletedTask;

        private Task ToggleSecondaryDrawer()
            => SplitViewContext?.ToggleDrawer(NavigationSplitViewPane.Secondary) ?? Task.CompletedTask;

        /// <summary>
        /// The handle is checked for null when the click runs, not only at render time.
        /// </summary>
        private async Task CloseDialog()
        {
            if (DialogHandle != null)
            {
                await DialogHandle.Close();
            }
        }
    }
}
