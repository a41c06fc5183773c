using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

/// <summary>
/// Snapshot of a <see cref="VerticalSplitView"/> bottom-panel state, available via a
/// <see cref="VerticalSplitView.ChildContent"/> render-fragment lambda.
/// All callbacks re-route through the owning <see cref="VerticalSplitView"/>.
/// </summary>
public sealed record VerticalSplitViewContext(VerticalSplitView Owner)
{
    /// <summary>
    /// Both properties read the owner live. Record equality compares only Owner, so contexts for
    /// one view are always equal.
    /// </summary>
    public bool IsBottomOpen => Owner.IsBottomOpen;
    public float BottomHeight => Owner.BottomHeight;

    public Task SetBottomOpenAsync(bool open) => Owner.SetBottomOpenAsync(open);
    public Task ToggleBottomAsync() => Owner.ToggleBottomAsync();
}
