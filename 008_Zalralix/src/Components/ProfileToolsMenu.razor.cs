/*
 * Renders a Menu icon button whose dropdown holds a single toggle for the structure overlay, using
 * the bound-pair pattern of a bool parameter plus a Changed callback. A click reports the negated
 * value through StructureOverlayChanged. The component never assigns StructureOverlay itself, so
 * the active styling and the check mark only change once the parent passes the new value back in.
 */
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Zalralix.Components;

/// <summary>
/// The profile toolbar's tools menu. Holds the visibility toggle for the profile derived
/// structure overlay ("Tools ▸"). The overlay itself is drawn by the
/// parent profile component from the existing extraction.
/// </summary>
public class ProfileToolsMenu : ComponentBase
{
    [Inject] IStringLocalizer<Global> L { get; set; } = default!;

    [Parameter]
    public bool StructureOverlay { get; set; }

    [Parameter]
    public EventCallback<bool> StructureOverlayChanged { get; set; }

    /// <summary>
    /// The same class is applied to the toolbar button and to the option, so the button also shows
    /// the overlay is on while the menu is closed.
    /// </summary>
    private string ActiveClass => StructureOverlay ? "active" : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "IconButton", true);
        // The methods are passed as RenderFragment delegates, and Menu renders them as its button
        // and its content.
        builder.AddComponentParameter(2, "MenuButton", (RenderFragment)MenuButton);
        builder.AddComponentParameter(3, "MenuContent", (RenderFragment)MenuContent);
        builder.CloseComponent();
    }

    private void MenuButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "profile-tools-btn " + ActiveClass);
        builder.AddAttribute(2, "title", (string)L["Profile tools"]);
        builder.OpenComponent<LucideIcon>(3);
        builder.AddComponentParameter(4, "Name", "settings-2");
        builder.AddComponentParameter(5, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void MenuContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-tools-list");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "profile-tools-option " + ActiveClass);
        // The callback is created with this as receiver, so the component re-renders after the
        // handler runs. The lambda reads StructureOverlay at click time and requests the opposite
        // value.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => StructureOverlayChanged.InvokeAsync(!StructureOverlay)));
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "profile-tools-check");
        // The check icon appears only while the overlay is on; the check span itself is emitted
        // either way.
        if (StructureOverlay)
        {
            builder.OpenComponent<LucideIcon>(8);
            builder.AddComponentParameter(9, "Name", "check");
            builder.AddComponentParameter(10, "Size", 14);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.OpenComponent<LucideIcon>(11);
        builder.AddComponentParameter(12, "Name", "mountain");
        builder.AddComponentParameter(13, "Size", 14);
        builder.CloseComponent();
        builder.OpenElement(14, "span");
        builder.AddContent(15, (string)L["Structure overlay (tops, flanks, valleys, edges)"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
