/*
 * Renders a single empty div with the class "spacer" and takes no parameters or child content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;

public class Spacer : ComponentBase {
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "spacer");
        __builder.CloseElement();
    }
}
