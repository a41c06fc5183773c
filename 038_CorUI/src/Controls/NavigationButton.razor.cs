/*
 * Renders a button with the navigation-button class, plus active when Active is set. A click is
 * forwarded to the Click callback, and any unmatched attributes are copied onto the button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls
{
    public class NavigationButton : ComponentBase
    {
        private const string ScopeAttribute = "b-y2kslxzy0h";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "navigation-button " + (Active ? "active" : ""));
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnClick)));
            // Coming after class and onclick, a class or onclick among these attributes replaces
            // the computed one.
            builder.AddMultipleAttributes(3, AdditionalAttributes);
            builder.AddAttribute(4, ScopeAttribute);
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
        }

        [Parameter] public required RenderFragment ChildContent { get; set; }
        [Parameter] public EventCallback Click { get; set; }
        [Parameter] public bool Active { get; set; }

        [Parameter(CaptureUnmatchedValues = true)]
        public Dictionary<string, object>? AdditionalAttributes { get; set; }
        private async Task OnClick()
        {
            // With no handler bound the click does nothing.
            if (Click.HasDelegate)
                await Click.InvokeAsync();
        }
    }
}
