/*
 * Declares one tab as a child component: the item reaches its TabBar through a cascading
 * parameter, registers in OnInitialized, asks the bar to refresh when its parameters change and
 * unregisters on Dispose.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

public class TabBarItem<TValue> : ComponentBase, IDisposable {
    [CascadingParameter] private TabBar<TValue>? Parent { get; set; }

    [Parameter, EditorRequired] public required TValue Value { get; set; }

    /// <summary>
    /// Lucide icon name (e.g. "home", "search", "settings").
    /// </summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>
    /// Item text. When omitted the tab is icon-only.
    /// </summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>Optional badge count.</summary>
    [Parameter] public int BadgeCount { get; set; }

    protected override void OnInitialized() {
        if (Parent is null) {
            throw new InvalidOperationException(
                $"{nameof(TabBarItem<TValue>)} must be placed inside a TabBar.");
        }

        Parent.Register(this);
    }

    /// <summary>
    /// Without this flag, an item whose first parameters all equal the defaults of the fields below
    /// would skip its first refresh.
    /// </summary>
    private bool _parametersSeen;
    private TValue? _lastValue;
    private string? _lastIcon;
    private string? _lastLabel;
    private int _lastBadgeCount;

    protected override void OnParametersSet() {
        if (_parametersSeen
            && System.Collections.Generic.EqualityComparer<TValue>.Default.Equals(_lastValue!, Value)
            && _lastIcon == Icon
            && _lastLabel == Label
            && _lastBadgeCount == BadgeCount) {
            return;
        }

        _parametersSeen = true;
        _lastValue = Value;
        _lastIcon = Icon;
        _lastLabel = Label;
        _lastBadgeCount = BadgeCount;
        // Reached only on the first pass or after a change to the value, icon, label or badge
        // count, so a rerender with unchanged values causes no refresh.
        Parent?.Refresh();
    }

    public void Dispose() {
        Parent?.Unregister(this);
    }
}
