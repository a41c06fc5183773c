/*
 * Wraps its child content in a single div whose class list is "button-group" followed by the
 * caller's Class, so the caller can add styles to the group.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace CorUI.Controls;

public class ButtonGroup : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    [Parameter] public bool? ShowDividers { get; set; }

    [Parameter]
    public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // If Class is null, concatenation yields "button-group " with only a trailing space.
        builder.AddAttribute(1, "class", "button-group " + Class);
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}
