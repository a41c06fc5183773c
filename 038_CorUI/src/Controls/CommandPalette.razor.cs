/*
 * Keeps the host's command groups, filters them by a trimmed, case-insensitive substring of the
 * query, and flattens the result into one list that the active index points into. Arrow keys move
 * that index through the flattened list, skipping disabled rows, and Enter runs the row under it.
 * Running a row closes the overlay and raises Closed before the row's action starts. The JS module
 * is imported on first use, shared by focusing and scrolling, and disposed with the component.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CorUI.Controls;

/// <summary>
/// Searchable command surface built on a portal overlay.
/// The host owns the commands and their side effects; the control owns the search UI, modal-like
/// focus management, keyboard traversal and backdrop interaction.
/// </summary>
public partial class CommandPalette : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Position in FlatItems, not within a group; Open resets it and each query change moves it to
    /// the first enabled row.
    /// </summary>
    int _activeIndex;
    string _query = "";
    ElementReference _inputElement;
    ElementReference _resultsElement;
    IJSObjectReference? _module;

    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>Command groups shown in the palette, in display order.</summary>
    [Parameter] public IReadOnlyList<CommandPaletteGroup> Groups { get; set; }
        = Array.Empty<CommandPaletteGroup>();

    [Parameter] public string Placeholder { get; set; } = "";

    [Parameter] public string EmptyText { get; set; } = "";

    /// <summary>Raised when any close path closes the overlay.</summary>
    [Parameter] public EventCallback Closed { get; set; }

    /// <summary>Indicates the overlay's current state.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Opens a fresh, empty query (focus moves to the search input).</summary>
    public Task Open()
    {
        _query = "";
        _activeIndex = 0;
        IsOpen = true;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Close the overlay. Awaited by escape, backdrop click and item selection.
    /// </summary>
    public async Task Close()
    {
        IsOpen = false;
        await InvokeAsync(StateHasChanged);
        await Closed.InvokeAsync();
    }

    public Task Toggle() => IsOpen ? Close() : Open();

    /// <summary>
    /// A blank query shows every group as is; otherwise each group is copied with only its matching
    /// items, and groups left empty are dropped, so a query of " sav " keeps "Save file" and hides
    /// a group with no match.
    /// </summary>
    List<CommandPaletteGroup> FilteredGroups =>
        string.IsNullOrWhiteSpace(_query)
            ? Groups.ToList()
            : Groups.Select(group => new CommandPaletteGroup
            {
                Label = group.Label,
                Items = group.Items
                    .Where(item => item.Label.Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList()
            }).Where(group => group.Items.Count > 0).ToList();

    List<CommandPaletteItem> FlatItems => FilteredGroups.SelectMany(group => group.Items).ToList();

    async Task FocusInput()
    {
        _module ??= await Js.InvokeAsync<IJSObjectReference>("import",
            "./_content/CorUI/Controls/CommandPalette.razor.js");
        await _module.InvokeVoidAsync("focusElement", _inputElement);
    }

    void OnQueryChanged(ChangeEventArgs args)
    {
        _query = args.Value?.ToString() ?? "";
        // Skips leading disabled rows so Enter does not land on one; falls back to 0 when every
        // row is disabled or nothing matches.
        _activeIndex = FirstEnabledIndex();
    }

    int FirstEnabledIndex()
    {
        var items = FlatItems;
        for (var i = 0; i < items.Count; i++)
            if (!items[i].Disabled)
                return i;
        return 0;
    }

    async Task OnInputKeyDown(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "ArrowDown":
                await MoveActive(1);
                break;
            case "ArrowUp":
                await MoveActive(-1);
                break;
            case "Enter":
                var items = FlatItems;
                // The bounds check covers an empty result list, where the index is still 0.
                if (_activeIndex >= 0 && _activeIndex < items.Count)
                    await RunItem(items[_activeIndex]);
                break;
            case "Escape":
                await Close();
                break;
        }
    }

    async Task MoveActive(int delta)
    {
        var items = FlatItems;
        if (items.Count == 0)
            return;

        var next = _activeIndex;
        // At most Count steps, so an all-disabled list stops after one full cycle back at the
        // start. Adding Count keeps the sum non-negative: with 3 rows, index 0 and delta -1 gives
        // (0 - 1 + 3) % 3 = 2.
        for (var i = 0; i < items.Count; i++)
        {
            next = (next + delta + items.Count) % items.Count;
            if (!items[next].Disabled)
                break;
        }

        _activeIndex = next;
        StateHasChanged();

        _module ??= await Js.InvokeAsync<IJSObjectReference>("import",
            "./_content/CorUI/Controls/CommandPalette.razor.js");
        await _module.InvokeVoidAsync("scrollActiveIntoView", _resultsElement);
    }

    void SetActive(int index) => _activeIndex = index;

    async Task RunItem(CommandPaletteItem item)
    {
        if (item.Disabled)
            return;

        // Closing first means the overlay is gone and Closed has fired before the command's side
        // effects run.
        await Close();
        await item.Action();
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // A dropped JS connection makes the module impossible to release, so that exception is
            // ignored.
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}
