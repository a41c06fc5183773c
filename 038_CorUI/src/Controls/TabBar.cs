/*
 * Renders a navigation bar of buttons, one for each registered item, in registration order. Items
 * register and unregister themselves through the cascading value rendered inside the nav, and each
 * change re-renders the bar; Refresh lets an item request a re-render after its own properties
 * change. A button shows an optional icon, label and badge, and clicking it selects the item's
 * value. Selecting the current value again does nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using InfiniLore.Lucide;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CorUI.Controls;

public class TabBar<TValue>: ComponentBase
{
    /// <summary>
    /// Kept in registration order, which is also the button order.
    /// </summary>
    private readonly List<TabBarItem<TValue>> _items = [];
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public TValue Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public string Class { get; set; } = "";
    internal void Register(TabBarItem<TValue> item)
    {
        _items.Add(item);
        StateHasChanged();
    }

    internal void Unregister(TabBarItem<TValue> item)
    {
        _items.Remove(item);
        StateHasChanged();
    }

    internal void Refresh() => StateHasChanged();
    /// <summary>
    /// Items are compared by the static Equals, so null values are handled.
    /// </summary>
    private bool IsSelected(TValue value) => Equals(value, Value);

    private async Task Select(TValue value)
    {
        // Prevents ValueChanged from firing when the already-selected tab is clicked again.
        if (IsSelected(value)) return;
        // Set locally so the bar highlights the new tab even before the parent passes the value
        // back.
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "nav");
        __builder.AddAttribute(1, "class", "cor-tab-bar " + Class);
        __builder.AddAttribute(2, "b-8pavi3opv1");
        foreach (TabBarItem<TValue> item in _items)
        {
            // Copied into a local so each click lambda captures this item's value rather than
            // reading the item later.
            TValue itemValue = item.Value;
            __builder.OpenElement(3, "button");
            __builder.AddAttribute(4, "type", "button");
            __builder.AddAttribute(5, "class", "cor-tab-bar-item " + (IsSelected(itemValue) ? "selected" : ""));
            __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(itemValue)));
            __builder.AddAttribute(7, "b-8pavi3opv1");
            if (item.Icon != null)
            {
                __builder.OpenComponent<LucideIcon>(8);
                __builder.AddComponentParameter(9, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(item.Icon));
                __builder.AddComponentParameter(10, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(22));
                __builder.CloseComponent();
            }
            if (!string.IsNullOrEmpty(item.Label))
            {
                __builder.OpenElement(11, "span");
                __builder.AddAttribute(12, "class", "cor-tab-bar-label");
                __builder.AddAttribute(13, "b-8pavi3opv1");
                __builder.AddContent(14, item.Label);
                __builder.CloseElement();
            }
            // Zero or negative counts show no badge; counts above 99 are shown as "99+", so 150
            // renders "99+".
            if (item.BadgeCount > 0)
            {
                __builder.OpenElement(15, "span");
                __builder.AddAttribute(16, "class", "cor-tab-bar-badge");
                __builder.AddAttribute(17, "b-8pavi3opv1");
                __builder.AddContent(18, item.BadgeCount > 99 ? "99+" : item.BadgeCount.ToString());
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // ChildContent renders inside the cascading value so that child items can find this bar
        // and register; IsFixed avoids tracking changes to this reference.
        __builder.OpenComponent<CascadingValue<TabBar<TValue>>>(19);
        __builder.AddComponentParameter(20, "Value", this);
        __builder.AddComponentParameter(21, "IsFixed", true);
        __builder.AddComponentParameter(22, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(23, ChildContent);
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
