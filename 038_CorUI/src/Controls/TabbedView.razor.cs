using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

/// <summary>A generic header-strip + content-region tab container. The caller supplies the item type, renders each header, and
/// renders the selected item's content.</summary>
public partial class TabbedView<TItem> : ComponentBase
{
    /// <summary>The items to display as tabs. Order is preserved in the header strip.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();

    /// <summary>Optional accessible label describing the collection of tabs.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Renders an individual tab's header content (icon, text, buttons, etc.).</summary>
    [Parameter, EditorRequired] public RenderFragment<TItem> HeaderTemplate { get; set; } = null!;

    /// <summary>Renders the content region for the currently selected <typeparamref name="TItem"/>.</summary>
    [Parameter, EditorRequired] public RenderFragment<TItem> ContentTemplate { get; set; } = null!;

    /// <summary>The currently selected tab item. When null, the first item in <see cref="Items"/> is selected by default.</summary>
    [Parameter] public TItem? SelectedItem { get; set; }

    /// <summary>Fired when the user selects a different tab via click or keyboard navigation.</summary>
    [Parameter] public EventCallback<TItem> SelectedItemChanged { get; set; }

    /// <summary>
    /// Selecting the first item here only sets the local value; SelectedItemChanged is not raised,
    /// so a bound parent keeps null until the user picks a tab.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (SelectedItem is null && Items is { Count: > 0 })
            SelectedItem = Items[0];
    }

    private async Task SelectTab(TItem item)
    {
        SelectedItem = item;
        // The local field is set before the callback so the header highlights at once, even if the
        // parent does not bind SelectedItem.
        await SelectedItemChanged.InvokeAsync(item);
    }

    private Task OnHeaderKeyDown(KeyboardEventArgs e, TItem current)
    {
        if (Items.Count == 0) return Task.CompletedTask;
        // Items is copied to a list on every key press to use FindIndex; a header whose item is no
        // longer in Items ignores the key.
        var idx = Items.ToList().FindIndex(item => Equals(item, current));
        if (idx < 0) return Task.CompletedTask;

        // Arrows wrap around both ends, e.g. with 3 items ArrowLeft on index 0 gives (0 - 1 + 3) %
        // 3 = 2. Space and Enter reselect the current tab, and -1 marks keys that are ignored.
        var next = e.Key switch
        {
            "ArrowRight" or "ArrowDown" => (idx + 1) % Items.Count,
            "ArrowLeft" or "ArrowUp" => (idx - 1 + Items.Count) % Items.Count,
            "Home" => 0,
            "End" => Items.Count - 1,
            " " or "Enter" => idx,
            _ => -1
        };
        return next >= 0 ? SelectTab(Items[next]) : Task.CompletedTask;
    }
}
