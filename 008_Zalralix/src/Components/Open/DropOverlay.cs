using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalralix.Components.Open;

/// <summary>
/// The veil over a window while files are dragged over it: an icon, what a drop does and a hint.
/// Hidden until the page carries the <c>file-drag</c> class (see css/zalralix.css).
/// </summary>
public class DropOverlay : ComponentBase
{
    [Parameter] public string Icon { get; set; } = "file-down";
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? Hint { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "drop-overlay");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.OpenComponent<LucideIcon>(3);
        builder.AddComponentParameter(4, nameof(LucideIcon.Name), Icon);
        builder.AddComponentParameter(5, nameof(LucideIcon.Size), 40);
        builder.CloseComponent();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "drop-text");
        builder.AddContent(8, Text);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Hint))
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "drop-hint");
            builder.AddContent(11, Hint);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
