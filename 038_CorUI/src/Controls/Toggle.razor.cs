using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

public partial class Toggle : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool Checked { get; set; }
    [Parameter] public EventCallback<bool> CheckedChanged { get; set; }

    /// <summary>
    /// Optional accessible name for the checkbox, independent of the visible <see cref="Title"/>.
    /// Used when <see cref="Title"/> is empty (icon-only use). When a title is provided, the visible
    /// title is the label and is exposed via <c>aria-labelledby</c>.
    /// </summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// A per-instance id lets aria-labelledby point at this toggle's own title span when several
    /// toggles share a page.
    /// </summary>
    private readonly string _titleId = $"toggle-{Guid.NewGuid():N}";

    private async Task OnCheckedChanged(ChangeEventArgs e)
    {
        // The checkbox onchange event carries a bool, so this cast assumes the input stays
        // type="checkbox".
        Checked = (bool)e.Value!;
        await CheckedChanged.InvokeAsync(Checked);
    }
}
