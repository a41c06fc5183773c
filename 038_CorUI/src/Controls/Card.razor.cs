/*
 * Renders a card as nested divs: an outer div that takes any attributes the caller passes beyond
 * the declared parameters, an inner div whose class carries the severity, then a title area and a
 * content area.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;

public class Card : ComponentBase {
    public enum CardSeverity {
        Normal,
        Warning,
        Error,
    }
    [Parameter]
    public RenderFragment? Title { get; set; }
    [Parameter]
    public RenderFragment? Content { get; set; }
    [Parameter]
    public CardSeverity Severity { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? CapturedAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, CapturedAttributes);

        __builder.OpenElement(2, "div");
        // The enum name becomes a second class, so a Severity of Warning gives the class "card
        // Warning" and the default Normal gives "card Normal".
        __builder.AddAttribute(3, "class", "card " + Severity);

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "card-title");
        // An attribute whose value is null is left out of the markup, so an empty title area is
        // not announced as a heading.
        __builder.AddAttribute(6, "role", Title == null ? null : "heading");
        __builder.AddAttribute(7, "aria-level", Title == null ? null : "2");
        __builder.AddContent(8, Title);
        __builder.CloseElement();

        __builder.AddMarkupContent(9, "\r\n        ");

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "content");
        __builder.AddContent(12, Content);
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
