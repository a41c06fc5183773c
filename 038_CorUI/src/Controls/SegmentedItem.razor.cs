/*
 * Adds itself to the cascading SegmentedControl parent when initialized and removes itself when
 * disposed, with no effect if there is no parent. It renders nothing on its own.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

public class SegmentedItem<TValue> : ComponentBase, IDisposable
{
    [CascadingParameter]
    public SegmentedControl<TValue>? Parent { get; set; }

    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        Parent?.Register(this);
    }

    public void Dispose()
    {
        Parent?.Unregister(this);
    }
}
