/*
 * Parameters for a list container: optional content plus flags for select-list and inset styling.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

public partial class List : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool IsSelectList { get; set; }
    [Parameter] public bool InsetStyle { get; set; }
}
