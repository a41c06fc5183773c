/*
 * Renders a layers icon button whose popover lists every overlay option. Each row has a checkbox
 * to show or hide the overlay and a 0–100 slider for its opacity. The component does not keep its
 * own copies of the data. It edits the Active set and Opacity map it receives in place, then
 * raises OnChanged so the parent can redraw. CloseOnClick is false so the popover stays open while
 * several rows are adjusted.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using global::CorUI.Controls;
using Zalralix.Services;
using InfiniLore.Lucide;
using Microsoft.Extensions.Localization;

namespace Zalralix.Components;

/// <summary>
/// Image-viewer overlay button + popover.
/// </summary>
public class ImageOverlayMenu : ComponentBase {
    [Parameter, EditorRequired] public List<OverlayOption> Overlays { get; set; } = new();
    /// <summary>
    /// Holds the SourceId of each visible overlay. Toggle adds and removes entries directly in this
    /// caller-owned set.
    /// </summary>
    [Parameter, EditorRequired] public HashSet<string> Active { get; set; } = new();
    /// <summary>
    /// Opacity as a fraction from 0 to 1, keyed by SourceId. A missing key is treated as fully
    /// opaque.
    /// </summary>
    [Parameter, EditorRequired] public Dictionary<string, double> Opacity { get; set; } = new();
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] IStringLocalizer<Global> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "IconButton", true);
        builder.AddComponentParameter(2, "CloseOnClick", false);
        builder.AddAttribute(3, "MenuButton", (RenderFragment)(button => {
            button.OpenElement(4, "span");
            // The button gets the extra "active" class whenever at least one overlay is switched
            // on.
            button.AddAttribute(5, "class", "overlay-menu-btn " + (Active.Count > 0 ? "active" : ""));
            button.AddAttribute(6, "title", (string)L["Overlays"]);
            button.OpenComponent<LucideIcon>(7);
            button.AddComponentParameter(8, "Name", "layers");
            button.CloseComponent();
            button.CloseElement();
        }));
        builder.AddAttribute(9, "MenuContent", (RenderFragment)(content => {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "overlay-menu-list");
            foreach (var overlay in Overlays) {
                var isActive = Active.Contains(overlay.SourceId);
                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "overlay-menu-row");

                content.OpenElement(14, "label");
                content.AddAttribute(15, "class", "overlay-menu-toggle");
                content.OpenElement(16, "input");
                content.AddAttribute(17, "type", "checkbox");
                content.AddAttribute(18, "checked", isActive);
                // The lambda captures the loop variable overlay, so each row's handler toggles its
                // own SourceId.
                content.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(overlay.SourceId)));
                content.CloseElement();
                content.AddMarkupContent(20, "\n");
                content.OpenElement(21, "span");
                content.AddContent(22, (string)L[overlay.LabelKey]);
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(23, "\n");
                content.OpenElement(24, "input");
                content.AddAttribute(25, "type", "range");
                content.AddAttribute(26, "class", "overlay-menu-opacity");
                content.AddAttribute(27, "min", "0");
                content.AddAttribute(28, "max", "100");
                content.AddAttribute(29, "step", "1");
                content.AddAttribute(30, "value", OpacityPercent(overlay.SourceId));
                // The slider is greyed out while its overlay is hidden, but it keeps showing the
                // stored value.
                content.AddAttribute(31, "disabled", !isActive);
                content.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetOpacity(overlay.SourceId, e)));
                content.CloseElement();

                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Converts the stored fraction to the slider's integer percent: 0.42 becomes 42, and an id
    /// with no entry shows 100.
    /// </summary>
    int OpacityPercent(string sourceId) =>
        (int)System.Math.Round((Opacity.TryGetValue(sourceId, out var value) ? value : 1.0) * 100.0);

    async Task Toggle(string sourceId) {
        // HashSet.Add returns false when the id is already present, so one call both switches an
        // overlay on and switches it off.
        if (!Active.Add(sourceId)) Active.Remove(sourceId);
        // First activation defaults to full opacity; later toggles keep it.
        Opacity.TryAdd(sourceId, 1.0);
        await OnChanged.InvokeAsync();
    }

    async Task SetOpacity(string sourceId, ChangeEventArgs args) {
        // The slider sends its value as text. "35" becomes an opacity of 0.35, and results outside
        // the range are clamped to 0–1. Text that does not parse is ignored, and OnChanged is not
        // raised.
        if (double.TryParse(args.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double percent)) {
            Opacity[sourceId] = System.Math.Clamp(percent / 100.0, 0.0, 1.0);
            await OnChanged.InvokeAsync();
        }
    }
}
