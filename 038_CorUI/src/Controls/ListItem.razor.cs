/*
 * List row whose CSS class names are derived from its parameters, and which raises OnClick from a
 * mouse click or from the Enter or Space key. Both paths forward the event only when a handler is
 * bound.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

public partial class ListItem : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Leading { get; set; }
    [Parameter] public RenderFragment? Trailing { get; set; }

    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Subtitle { get; set; }

    [Parameter] public bool Selectable { get; set; }
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    private string? InteractiveClass => OnClick.HasDelegate ? "interactive" : null;
    /// <summary>
    /// Any of Title, Leading or Trailing sets it; a Subtitle alone does not.
    /// </summary>
    private string? StructuredClass => Title is not null || Leading is not null || Trailing is not null ? "structured" : null;
    /// <summary>
    /// Needs both flags, so Selected has no effect unless Selectable is true.
    /// </summary>
    private string? SelectedClass => Selectable && Selected ? "selected" : null;

    private async Task HandleClick(MouseEventArgs args)
    {
        if (OnClick.HasDelegate)
            await OnClick.InvokeAsync(args);
    }

    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        // The keyboard path calls InvokeAsync with no argument, so the handler receives the
        // default value, null, instead of MouseEventArgs.
        if (OnClick.HasDelegate && args.Key is "Enter" or " ")
            await OnClick.InvokeAsync();
    }
}
