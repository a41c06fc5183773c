/*
 * Code-behind for a titled group whose Title and ChildContent are both required parameters.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

public partial class InputGroup : ComponentBase
{
    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter, EditorRequired] public required RenderFragment ChildContent { get; set; }
}
