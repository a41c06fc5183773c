/*
 * Keeps a duplicate-free list of toolbar items that the parent toolbar can watch. Each item adds
 * itself to the cascaded context when initialized and removes itself when disposed. The context
 * raises Changed only when the list actually grows or shrinks.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls.Toolbar;


/// <summary>
/// A non-rendering helper used by <see cref="CollapsibleToolbarItem"/> to notify
/// the parent toolbar when the set of overflowable items changes (add, remove).
/// </summary>
public sealed class ToolbarOverflowContext
{
    private readonly List<CollapsibleToolbarItem> _items = [];
    public IReadOnlyList<CollapsibleToolbarItem> Items => _items;

    public event Action? Changed;

    public void Register(CollapsibleToolbarItem item)
    {
        // Registering the same instance again is ignored, so one item never appears twice or
        // raises Changed twice.
        if (_items.Contains(item)) return;
        _items.Add(item);
        Changed?.Invoke();
    }

    public void Unregister(CollapsibleToolbarItem item)
    {
        if (_items.Remove(item))
            Changed?.Invoke();
    }
}

public partial class CollapsibleToolbarItem : ComponentBase, IDisposable
{
    [CascadingParameter] public ToolbarOverflowContext? Overflow { get; set; }

    [Parameter] public string Icon { get; set; } = "";
    [Parameter] public string Label { get; set; } = "";

    [Parameter] public EventCallback OnClick { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? MenuContent { get; set; }

    protected override void OnInitialized()
    {
        // Without a cascaded context the item is not tracked, and Dispose then does nothing.
        Overflow?.Register(this);
    }

    internal Task InvokeClickAsync() => OnClick.InvokeAsync();

    public void Dispose()
    {
        Overflow?.Unregister(this);
    }
}
