/*
 * Renders a dropdown menu whose trigger shows the current icon and whose content is a grid of
 * buttons, one for each entry in a fixed icon list. Clicking a button stores that name in Value
 * and raises ValueChanged, so a parent can bind it two-way. The entry equal to Value gets the
 * selected class.
 */
namespace Zalralix.Components.Categories;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CorUI.Controls;
using InfiniLore.Lucide;

/// <summary>
/// A compact icon picker: a dropdown menu (CorUI) showing a curated set of Lucide icons in a
/// grid, selectable to assign one to a category.
/// </summary>
public class IconPicker : ComponentBase
{
    [Parameter]
    public string Value { get; set; } = "tag";

    [Parameter]
    public string Title { get; set; } = "";

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    // Curated domain icons suitable for quality categories/labels.
    static readonly string[] Icons = [
        "tag","tags","briefcase","layers","package","box","boxes","factory","users","user","truck",
        "clipboard-list","folder","flask-conical","test-tube","beaker","microscope","thermometer",
        "droplet","droplets","paintbrush","palette","ruler","wrench","cog","gauge","shield","star",
        "bookmark","building","building-2","warehouse","map-pin","globe","calendar","zap","cpu",
        "component","hammer","puzzle"
    ];

    /// <summary>
    /// Value is set locally before notifying, so the trigger shows the new icon on the next render
    /// even if the parent does not feed the value back. An unassigned ValueChanged does nothing
    /// when invoked.
    /// </summary>
    async Task Select( string icon )
    {
        Value = icon;
        await ValueChanged.InvokeAsync( icon );
    }

    protected override void BuildRenderTree( RenderTreeBuilder __builder )
    {
        __builder.OpenComponent<Menu>(0);
        __builder.AddComponentParameter(1, "IconButton", true);
        __builder.AddAttribute(2, "MenuButton", (RenderFragment)(__builder2 => {
        __builder2.OpenElement(1, "span");
        __builder2.AddAttribute(2, "class", "icon-picker-trigger");
        __builder2.AddAttribute(3, "title", Title);
        __builder2.OpenComponent<LucideIcon>(4);
        __builder2.AddComponentParameter(5, "Name", Value);
        __builder2.AddComponentParameter(6, "Size", 16);
        __builder2.CloseComponent();
        __builder2.CloseElement();
        }));
        __builder.AddAttribute(7, "MenuContent", (RenderFragment)(__builder2 => {
        __builder2.OpenElement(8, "div");
        __builder2.AddAttribute(9, "class", "icon-grid");

        foreach ( var icon in Icons )
        {
        __builder2.OpenElement(10, "button");
        __builder2.AddAttribute(11, "type", "button");
        // When Value matches the icon the class becomes "icon-option selected", and otherwise a
        // trailing space remains. A Value that is not in the list marks no button.
        __builder2.AddAttribute(12, "class", "icon-option " + (icon == Value ? "selected" : ""));
        __builder2.AddAttribute(13, "aria-label", icon);
        // Each foreach iteration has its own icon variable, so each button's lambda selects its
        // own name.
        __builder2.AddAttribute(14, "onclick", EventCallback.Factory.Create< MouseEventArgs >(this, () => Select( icon )));
        __builder2.OpenComponent<LucideIcon>(15);
        __builder2.AddComponentParameter(16, "Name", icon);
        __builder2.AddComponentParameter(17, "Size", 16);
        __builder2.CloseComponent();
        __builder2.CloseElement();
        }

        __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
