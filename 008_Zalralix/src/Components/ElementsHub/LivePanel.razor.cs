/*
 * Renders a resizable side panel with one device's LivePane under a row of tabs, and optionally a
 * second device docked in its own section below. The component keeps only its own UI state: width,
 * the resize origin and what is being dragged. Every choice is reported through SelectedChanged,
 * DockedChanged, TabClosed or Closed, so the layout changes only once the parent feeds new
 * Selected and Docked values back in. Tabs, Top and DockedDevice are recomputed from those
 * parameters on each access. Dragging a tab shows a drop zone that calls DropBelow, and dragging
 * the docked header onto the tab header calls DropOnTabs, which undocks it.
 */
using System.Globalization;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>
/// The right-hand panel beside the main content: tabs of the connected analysers on
/// top, with the chosen one's live pane below. Dragging a tab below the list
/// lays that analyser out under the current one.
/// </summary>
public class LivePanel : ComponentBase
{
    /// <summary>
    /// Bounds in pixels that Resize clamps the width to, however far the pointer travels.
    /// </summary>
    private const double MinWidth = 280;
    private const double MaxWidth = 1200;

    /// <summary>
    /// Pointer X and panel width captured when a resize begins. It is null when no resize is in
    /// progress, which also keeps the capture overlay out of the render tree.
    /// </summary>
    private (double PointerX, double Width)? _resizeFrom;
    /// <summary>
    /// Current width in pixels, written into the aside's inline style. It starts inside the clamp
    /// range and only Resize changes it.
    /// </summary>
    private double _width = 440;
    /// <summary>
    /// Identifier of the tab being dragged, set on dragstart and cleared by EndDrag. While it is
    /// non-null, the drop zone below the top pane is rendered.
    /// </summary>
    private string? _draggingTab;
    /// <summary>
    /// True while the docked section's header is being dragged; it turns the tab header into a drop
    /// target.
    /// </summary>
    private bool _draggingDocked;

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<ElementsHubDevice> Devices { get; set; } = [];

    [Parameter]
    public string? Selected { get; set; }

    [Parameter]
    public EventCallback<string?> SelectedChanged { get; set; }

    /// <summary>The analyser shown below the selected one - its tab isn't a tab any more.</summary>
    [Parameter]
    public string? Docked { get; set; }

    [Parameter]
    public EventCallback<string?> DockedChanged { get; set; }

    /// <summary>The analysers whose pane reads the readout.</summary>
    [Parameter]
    public IReadOnlySet<string> ReadoutDevices { get; set; } = new HashSet<string>();

    [Parameter]
    public EventCallback<string> TabClosed { get; set; }

    [Parameter]
    public EventCallback Closed { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Matches by identifier ignoring case, so an unknown Docked value gives null and no docked
    /// section.
    /// </summary>
    private ElementsHubDevice? DockedDevice =>
        Devices.FirstOrDefault(device => Is(device, Docked));

    /// <summary>
    /// Every device except the docked one, in Devices order, built as a fresh list on each access.
    /// </summary>
    private IReadOnlyList<ElementsHubDevice> Tabs =>
        [.. Devices.Where(device => !Is(device, Docked))];

    /// <summary>
    /// Falls back to the first tab when Selected is null, unknown or names the docked device, so a
    /// top pane exists whenever any tab exists.
    /// </summary>
    private ElementsHubDevice? Top =>
        Tabs.FirstOrDefault(device => Is(device, Selected)) ?? Tabs.FirstOrDefault();

    /// <summary>
    /// Docking needs at least two tabs so one is still left on top afterwards. With three devices
    /// and one already docked, Tabs has two, so docking is allowed and leaves one.
    /// </summary>
    private bool CanDock => Tabs.Count > 1;

    /// <summary>
    /// Ordinal comparison ignoring case; a null identifier matches only a device whose Identifier
    /// is also null.
    /// </summary>
    private static bool Is(ElementsHubDevice device, string? identifier) =>
        string.Equals(device.Identifier, identifier, StringComparison.OrdinalIgnoreCase);

    private async Task DropBelow()
    {
        // The dragged identifier is read before EndDrag clears it, because a drop ends the drag
        // whether or not docking happens.
        var dragged = _draggingTab;
        EndDrag();

        if (dragged is null || !CanDock)
        {
            return;
        }

        // Top is non-null here because CanDock guarantees at least two tabs. If the dragged tab is
        // on top, another tab is selected first, so Selected does not keep naming the device about
        // to be docked.
        if (Is(Top!, dragged))
        {
            await SelectedChanged.InvokeAsync(Tabs.First(device => !Is(device, dragged)).Identifier);
        }

        await DockedChanged.InvokeAsync(dragged);
    }

    private async Task DropOnTabs()
    {
        // Only a drag of the docked header is accepted. A tab dropped on the header does nothing
        // here, and its own ondragend clears it.
        if (!_draggingDocked)
        {
            return;
        }

        EndDrag();
        await Undock();
    }

    /// <summary>Onto the tab list it goes, and it comes back as that analyser's tab.</summary>
    private async Task Undock()
    {
        // Clearing Docked first and then selecting the formerly docked device puts it back among
        // the tabs and on top. When Docked is null, nothing is raised.
        var docked = Docked;

        if (docked is not null)
        {
            await DockedChanged.InvokeAsync(null);
            await SelectedChanged.InvokeAsync(docked);
        }
    }

    /// <summary>
    /// Runs on drop and on every dragend, so a drag cancelled outside any target still resets both
    /// flags and removes the drop zone.
    /// </summary>
    private void EndDrag()
    {
        _draggingTab = null;
        _draggingDocked = false;
    }

    private void StartResize(PointerEventArgs e)
    {
        _resizeFrom = (e.ClientX, _width);
    }

    private void Resize(PointerEventArgs e)
    {
        // Ignores moves that arrive when no resize has started.
        if (_resizeFrom is not { } from)
        {
            return;
        }

        // Moving the pointer left widens the panel. Starting at x 1000 with width 440, x 900 gives
        // 540, while x 1300 gives 140, which is clamped to 280.
        _width = Math.Clamp(
            from.Width + from.PointerX - e.ClientX, MinWidth, MaxWidth);
    }

    private void EndResize()
    {
        _resizeFrom = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "live-panel");
        // Invariant culture keeps the decimal separator a period in the CSS value, whatever the
        // current culture.
        builder.AddAttribute(2, "style", "width: " + _width.ToString(CultureInfo.InvariantCulture) + "px");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "live-resize");
        builder.AddAttribute(6, "title", L["Drag to resize"].Value);
        // Pressing here only records the start; the capture overlay rendered at the end handles
        // the moves.
        builder.AddAttribute(7, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, StartResize));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "live-header " + (_draggingDocked ? "drop-target" : ""));
        // Preventing the default dragover is what lets the browser allow a drop, so the header
        // accepts drops only while the docked header is being dragged.
        builder.AddEventPreventDefaultAttribute(12, "ondragover", _draggingDocked);
        builder.AddAttribute(13, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, DropOnTabs));

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "live-tabs");
        builder.AddAttribute(17, "role", "tablist");

        foreach (var device in Tabs)
        {
            // Compared with Top rather than Selected so the fallback tab is also marked active.
            var isActive = string.Equals(device.Identifier, Top?.Identifier, StringComparison.OrdinalIgnoreCase);

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "live-tab " + (isActive ? "active" : ""));
            builder.AddAttribute(21, "role", "tab");
            builder.AddAttribute(22, "aria-selected", isActive ? "true" : "false");
            // With a single tab, tabs are not draggable and carry no hint, since there would be
            // nothing left on top after docking.
            builder.AddAttribute(23, "draggable", CanDock ? "true" : "false");
            builder.AddAttribute(24, "title", CanDock ? L["Drag below to show two at once"].Value : null);
            // The lambda captures this iteration's device, so each tab reports its own identifier.
            builder.AddAttribute(25, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _draggingTab = device.Identifier; }));
            builder.AddAttribute(26, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, EndDrag));
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedChanged.InvokeAsync(device.Identifier)));

            builder.OpenElement(29, "span");
            builder.AddContent(31, device.SerialNumber);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                    ");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "live-tab-close");
            builder.AddAttribute(36, "title", L["Close"].Value);
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TabClosed.InvokeAsync(device.Identifier)));
            // Stopping propagation keeps the close click from also reaching the tab's onclick and
            // selecting the tab being closed.
            builder.AddEventStopPropagationAttribute(38, "onclick", true);
            builder.OpenComponent<LucideIcon>(40);
            builder.AddComponentParameter(41, "Name", "x");
            builder.AddComponentParameter(42, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "icon small");
        builder.AddAttribute(47, "title", L["Close"].Value);
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Closed));
        builder.OpenComponent<LucideIcon>(50);
        builder.AddComponentParameter(51, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n    ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "live-sections");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "live-section");

        var top = Top;

        if (top is not null)
        {
            builder.OpenComponent<LivePane>(59);
            builder.AddComponentParameter(60, "Device", top);
            builder.AddComponentParameter(61, "ReadsReadout", ReadoutDevices.Contains(top.Identifier));
            // Keying by identifier makes Blazor replace the LivePane instance when the top device
            // changes, instead of reusing it with a different Device.
            builder.SetKey(top.Identifier);
            builder.CloseComponent();
        }

        // The drop zone exists only during a tab drag, so a dragged docked header finds no target
        // below.
        if (_draggingTab is not null)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "live-dock-target");
            builder.AddEventPreventDefaultAttribute(64, "ondragover", true);
            builder.AddAttribute(65, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, DropBelow));
            builder.OpenComponent<LucideIcon>(67);
            builder.AddComponentParameter(68, "Name", "panel-bottom");
            builder.CloseComponent();
            builder.AddMarkupContent(69, "\n                    ");
            builder.OpenElement(70, "span");
            builder.AddContent(72, L["Drop here to show it below"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        var docked = DockedDevice;

        if (docked is not null)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "live-section docked");

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "live-docked-header");
            // The docked header is always draggable, and dropping it on the tab header undocks it
            // through DropOnTabs.
            builder.AddAttribute(78, "draggable", "true");
            builder.AddAttribute(79, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _draggingDocked = true; }));
            builder.AddAttribute(80, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, EndDrag));
            builder.OpenComponent<LucideIcon>(82);
            builder.AddComponentParameter(83, "Name", "grip-horizontal");
            builder.AddComponentParameter(84, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(85, "\n                    ");

            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "live-docked-serial");
            builder.AddContent(89, docked.SerialNumber);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                    ");

            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "type", "button");
            builder.AddAttribute(93, "class", "live-tab-close");
            builder.AddAttribute(94, "title", L["Back to the tabs"].Value);
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undock));
            builder.OpenComponent<LucideIcon>(97);
            builder.AddComponentParameter(98, "Name", "panel-top");
            builder.AddComponentParameter(99, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n                    ");

            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "class", "live-tab-close");
            builder.AddAttribute(104, "title", L["Close"].Value);
            // Closing the docked device raises TabClosed like a tab's close button. DockedChanged
            // is not raised here, so clearing Docked is left to the parent.
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TabClosed.InvokeAsync(docked.Identifier)));
            builder.OpenComponent<LucideIcon>(107);
            builder.AddComponentParameter(108, "Name", "x");
            builder.AddComponentParameter(109, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(110, "\n                ");

            builder.OpenComponent<LivePane>(111);
            builder.AddComponentParameter(112, "Device", docked);
            builder.AddComponentParameter(113, "ReadsReadout", ReadoutDevices.Contains(docked.Identifier));
            builder.SetKey(docked.Identifier);
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The capture overlay renders only during a resize and receives the pointer moves and
        // release. Leaving it ends the resize just as releasing does.
        if (_resizeFrom.HasValue)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "live-resize-capture");
            builder.AddAttribute(116, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, Resize));
            builder.AddAttribute(117, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, EndResize));
            builder.AddAttribute(118, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, EndResize));
            builder.CloseElement();
        }
    }
}
