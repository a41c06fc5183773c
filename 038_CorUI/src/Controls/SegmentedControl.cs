/*
 * Renders a single-choice radio group whose segments come either from the Items parameter (with
 * optional ItemTemplate and ItemClass) or, when Items is null, from child items that call Register
 * and Unregister through the cascading value this control provides. The segment list is rebuilt on
 * every parameter set and every register or unregister call, and rendering always reads that
 * snapshot. Selection compares keys from KeySelector, or the values themselves. A "pillow" element
 * is shifted under the selected segment. Select updates Value locally at once and raises
 * ValueChanged slightly later, skipping any notification that a newer selection has overtaken.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CorUI.Controls;

[CascadingTypeParameter(nameof(TValue))]
public class SegmentedControl<TValue>: ComponentBase
{
    /// <summary>
    /// Filled only by Register and Unregister; it is read only when Items is null.
    /// </summary>
    private readonly List<SegmentedItem<TValue>> _children = [];
    /// <summary>
    /// Snapshot that rendering, keyboard handling and selection lookups all index into, so
    /// positions stay consistent within one render.
    /// </summary>
    private List<Segment> _segments = [];
    [Parameter] public IEnumerable<TValue> Items { get; set; }
    [Parameter] public RenderFragment<TValue> ItemTemplate { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public TValue Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Func<TValue, object> KeySelector { get; set; }
    [Parameter] public Func<TValue, string> ItemClass { get; set; }
    [Parameter] public bool Disabled { get; set; }
    /// <summary>
    /// When true, picking the segment that is already selected resets Value to default(TValue).
    /// </summary>
    [Parameter] public bool DeselectEnabled { get; set; } = false;
    [Parameter] public string Class { get; set; } = "";
    /// <summary>
    /// Incremented by each Select; NotifySelection uses it to drop notifications that a later
    /// selection has overtaken.
    /// </summary>
    private long _selectionVersion;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "segmented-control " + (Disabled ? "disabled" : "") + " " + Class);
        __builder.AddAttribute(2, "b-zb7j53epdh");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "segmented-control-container");
        __builder.AddAttribute(5, "style", (string)$"--option-count: {_segments.Count}");
        __builder.AddAttribute(6, "role", "radiogroup");
        __builder.AddAttribute(7, "aria-label", AriaLabel);
        __builder.AddAttribute(8, "aria-disabled", Disabled ? "true" : null);
        __builder.AddAttribute(9, "b-zb7j53epdh");
        for (int position = 0; position < _segments.Count; position++)
        {
            var segment = _segments[position];
            // Copied so each keydown lambda keeps its own index, because the for-loop variable is
            // a single variable shared by every closure.
            int segPos = position;
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "segmented-option " + (IsSelected(segment.Value) ? "selected" : "") + " " + segment.Class);
            __builder.AddAttribute(12, "style", (string)$"grid-column: {position + 1}");
            __builder.AddAttribute(13, "role", "radio");
            __builder.AddAttribute(14, "aria-checked", IsSelected(segment.Value) ? "true" : "false");
            // Roving tabindex: only the selected segment, or the first one when none is selected,
            // is reachable with Tab.
            __builder.AddAttribute(15, "tabindex", Disabled ? -1 : TabIndexOf(segPos));
            __builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKeyDown(e, segPos)));
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(segment.Value)));
            __builder.AddAttribute(18, "b-zb7j53epdh");
            __builder.OpenElement(19, "span");
            __builder.AddAttribute(20, "class", "segmented-option-label");
            __builder.AddAttribute(21, "b-zb7j53epdh");
            __builder.AddContent(22, segment.Content);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The pillow is omitted when there are no segments, since PillowStyle would have nothing
        // to point at.
        if (_segments.Count > 0)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "pillow " + SelectedClass);
            __builder.AddAttribute(25, "style", PillowStyle());
            __builder.AddAttribute(26, "b-zb7j53epdh");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // Children only need the cascading parent in child mode; IsFixed avoids tracking changes
        // to this reference.
        if (Items is null)
        {
            __builder.OpenComponent<CascadingValue<SegmentedControl<TValue>>>(27);
            __builder.AddComponentParameter(28, "Value", this);
            __builder.AddComponentParameter(29, "IsFixed", true);
            __builder.AddComponentParameter(30, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(31, ChildContent);
            }
            ));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
    private static readonly RenderFragment EmptyFragment = _ => { };
    protected override void OnParametersSet() => RebuildSegments();

    internal void Register(SegmentedItem<TValue> child)
    {
        _children.Add(child);
        RebuildSegments();
        StateHasChanged();
    }
    internal void Unregister(SegmentedItem<TValue> child)
    {
        _children.Remove(child);
        RebuildSegments();
        StateHasChanged();
    }

    /// <summary>
    /// Items take precedence; child items without content get EmptyFragment, so every segment has a
    /// non-null fragment.
    /// </summary>
    private void RebuildSegments()
    {
        _segments = Items is not null
            ? [.. Items.Select(v => new Segment(v, RenderItem(v), ItemClass?.Invoke(v)))]
            : [.. _children.Select(c => new Segment(c.Value, c.ChildContent ?? EmptyFragment, c.Class))];
    }
    /// <summary>
    /// Without a template the value's ToString text is shown, and a null value adds null content.
    /// </summary>
    private RenderFragment RenderItem(TValue value)
    {
        if (ItemTemplate is null)
        {
            return builder => builder.AddContent(0, value?.ToString());
        }

        return ItemTemplate(value);
    }
    [Parameter] 
    public string? AriaLabel { get; set; }
    /// <summary>
    /// Example: selected index 2 gives segment 2 tabindex 0 and the others −1; with nothing
    /// selected, segment 0 gets 0.
    /// </summary>
    private int TabIndexOf(int index) => index == (SelectedIndex() is var s and >= 0 ? s : 0) ? 0 : -1;

    private Task OnKeyDown(KeyboardEventArgs e, int index)
    {
        if (Disabled || _segments.Count == 0) return Task.CompletedTask;

        // With 4 segments, ArrowLeft at index 0 gives (0 − 1 + 4) % 4 = 3, so it wraps to the last
        // segment.
        int next = e.Key switch
        {
            // Arrow keys move selection in WAI-ARIA (selection-follows-focus).
            "ArrowRight" or "ArrowDown" => (index + 1) % _segments.Count,
            "ArrowLeft" or "ArrowUp" => (index - 1 + _segments.Count) % _segments.Count,
            "Home" => 0,
            "End" => _segments.Count - 1,
            // Space / Enter select the focused item explicitly — covers the
            // "focused but not selected" state that arrows never produce.
            " " or "Enter" => index,
            _ => -1,
        };
        // Casting to uint turns −1 into a huge number, so unrecognised keys fail the bound check
        // and select nothing.
        return (uint)next < _segments.Count ? Select(_segments[next].Value) : Task.CompletedTask;
    }

    private object KeyOf(TValue value) => KeySelector is null ? value : KeySelector(value);
    /// <summary>
    /// The static Equals handles null keys on either side.
    /// </summary>
    private bool IsSelected(TValue value) => Equals(KeyOf(value), KeyOf(Value));
    private int SelectedIndex()
    {
        for (int i = 0; i < _segments.Count; i++)
            if (IsSelected(_segments[i].Value)) return i;
        return -1;
    }
    private string SelectedClass
    {
        get
        {
            int index = SelectedIndex();
            // Null when nothing is selected, which leaves the pillow with only its base class.
            return index < 0 ? null : _segments[index].Class;
        }
    }
    private string PillowStyle()
    {
        int index = SelectedIndex();
        // A CSS translateX percentage is relative to the element's own width; index 2 gives
        // translateX(200%). With no selection the pillow is hidden instead.
        return index >= 0
            ? $"transform: translateX({index * 100}%);"
            : "opacity: 0;";
    }
    /// <summary>
    /// Value is assigned before returning so the render after the event already shows the choice;
    /// the notification is deliberately not awaited.
    /// </summary>
    private Task Select(TValue value)
    {
        if (Disabled) return Task.CompletedTask;

        TValue newValue = DeselectEnabled && IsSelected(value) ? default : value;
        long version = ++_selectionVersion;
        Value = newValue;
        NotifySelection(newValue, version);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: two clicks within the 1 ms delay produce versions 1 and 2, and only version 2
    /// invokes ValueChanged. Failures are passed to DispatchExceptionAsync so they reach the
    /// component's error handling instead of being lost.
    /// </summary>
    private async Task NotifySelection(TValue value, long version)
    {
        try
        {
            await Task.Delay(1);
            if (version == _selectionVersion) await ValueChanged.InvokeAsync(value);
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    }

    private sealed record Segment(TValue Value, RenderFragment Content, string Class);
}
