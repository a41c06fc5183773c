using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Controls;

/// <summary>
/// Editable combobox over a known set of items — shadcn-style: one input that both shows the current
/// value and filters as you type. Picking an item sets <see cref="Value"/>; the optional <see cref="ClearAllowed"/>
/// button (rendered inside the input, on the chevron's left) resets the selection to null. When
/// <see cref="OnCreateRequested"/> is wired, typing a name with no exact match surfaces a "Create X"
/// action; the caller is expected to add the new item to <see cref="Items"/>.
/// </summary>
public partial class Combobox<TItem> : ComponentBase
{
    /// <summary>The items to choose from.</summary>
    [Parameter] public IEnumerable<TItem> Items { get; set; } = [];

    /// <summary>The selected item, or null when nothing is selected.</summary>
    [Parameter] public TItem? Value { get; set; }
    /// <summary>
    /// Raised on pick and on clear; a clear passes null (default) rather than an item.
    /// </summary>
    [Parameter] public EventCallback<TItem?> ValueChanged { get; set; }

    /// <summary>Renders one row. Falls back to <see cref="TextSelector"/> when unset.</summary>
    [Parameter] public RenderFragment<TItem>? ItemTemplate { get; set; }

    /// <summary>Picks the display text for an item. Defaults to <c>item.ToString()</c>.</summary>
    [Parameter, EditorRequired] public Func<TItem, string> TextSelector { get; set; }
        = item => item?.ToString() ?? "";

    /// <summary>Optional unique key per item, forwarded to the dropdown list.</summary>
    [Parameter] public Func<TItem, object>? KeySelector { get; set; }

    /// <summary>When set, a create action appears in the dropdown for the typed text.</summary>
    [Parameter] public EventCallback<string?> OnCreateRequested { get; set; }

    /// <summary>
    /// Text shown before the quoted search text in the create action.
    /// </summary>
    [Parameter] public string CreateLabel { get; set; } = "Create";

    /// <summary>
    /// Whether the clear button (an × inside the input, left of the chevron) shows when something is
    /// selected. Only renders while the combobox has a selection and isn't disabled; set false to hide
    /// it entirely.
    /// </summary>
    [Parameter] public bool ClearAllowed { get; set; } = true;

    /// <summary>
    /// Accessible name (tooltip + <c>aria-label</c>) for the clear button, e.g. <c>"Remove project"</c>.
    /// Defaults to <c>""</c>, which leaves the button without a label — keep it non-empty or set
    /// <see cref="ClearAllowed"/> to false.
    /// </summary>
    [Parameter] public string ClearTitle { get; set; } = "";

    [Parameter] public string Placeholder { get; set; } = "";

    [Parameter] public string Class { get; set; } = "";

    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Focuses the input once on first render. Only one control on a page should set this — focus is a
    /// per-page (keyboard) concern, not part of the combobox's visuals.
    /// </summary>
    [Parameter] public bool AutoFocus { get; set; }

    [Parameter] public EventCallback Closed { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && AutoFocus && !Disabled)
            await _inputRef.FocusAsync();
    }

    bool _open;
    bool _editing;
    /// <summary>
    /// Live filter text; emptied on focus, selection, clear, create and close so the input falls
    /// back to the selected value's text.
    /// </summary>
    string SearchText { get; set; } = "";
    ElementReference _inputRef;

    /// <summary>
    /// While editing, the input shows the raw search text; otherwise it shows the selected item's
    /// text, or empty when nothing is selected.
    /// </summary>
    string DisplayText
    {
        get
        {
            if (!_editing)
                return Value is null ? "" : TextSelector(Value);
            return SearchText;
        }
    }

    List<TItem> FilteredItems
    {
        get
        {
            // Blank or whitespace-only search shows every item; otherwise matching is a
            // case-insensitive substring test on the trimmed text.
            if (string.IsNullOrWhiteSpace(SearchText)) return Items.ToList();
            return Items.Where(item => TextSelector(item).Contains(
                SearchText.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// Offered only when a create handler is wired, the search is non-blank, and no item's trimmed
    /// text equals the trimmed search ignoring case, so "  apple " does not offer to create
    /// "Apple".
    /// </summary>
    bool ShowCreateAction =>
        OnCreateRequested.HasDelegate &&
        !string.IsNullOrWhiteSpace(SearchText) &&
        Items.All(item => !string.Equals(TextSelector(item).Trim(), SearchText.Trim(),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Focusing starts a fresh search with an empty filter, so the full list opens rather than one
    /// filtered by the current value's text.
    /// </summary>
    void OnFocus()
    {
        _editing = true;
        SearchText = "";
        _open = true;
    }

    void OnInput(ChangeEventArgs args)
    {
        _editing = true;
        SearchText = args.Value?.ToString() ?? "";
        _open = true;
    }

    /// <summary>
    /// Enter picks the only match when exactly one item is filtered; otherwise it falls back to the
    /// create action if that is offered, else does nothing.
    /// </summary>
    async Task OnKeyDown(KeyboardEventArgs args)
    {
        if (args.Key != "Enter") return;
        var filtered = FilteredItems;
        if (filtered.Count == 1)
        {
            await Select(filtered[0]);
            return;
        }
        if (ShowCreateAction)
            await RequestCreate();
    }

    async Task Select(TItem item)
    {
        // Leaving edit mode before raising the change makes the input show the picked item's text;
        // the dropdown's open state is left alone here.
        _editing = false;
        SearchText = "";
        Value = item;
        await ValueChanged.InvokeAsync(item);
    }

    async Task Clear()
    {
        _editing = false;
        SearchText = "";
        _open = false;
        Value = default;
        await ValueChanged.InvokeAsync(default);
    }

    async Task RequestCreate()
    {
        // Trimmed before the search is emptied, since emptying it would lose the name.
        var name = SearchText.Trim();
        _editing = false;
        SearchText = "";
        _open = false;
        await OnCreateRequested.InvokeAsync(name);
    }

    async Task OnOpenChanged(bool open)
    {
        _open = open;
        // Closing from any path discards the unfinished search so the selected value shows again.
        if (!open)
        {
            _editing = false;
            SearchText = "";
            await Closed.InvokeAsync();
        }
    }
}
