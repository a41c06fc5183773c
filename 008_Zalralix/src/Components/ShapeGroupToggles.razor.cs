/*
 * Renders one toggle button per shape group and, for groups with several regions, a popup of
 * per-region toggles. Every toggle mutates the parent's Hidden set in place through ShapeOverlays
 * or direct add and remove, then raises OnChanged so the parent can redraw. Only one popup is open
 * at a time, tracked in _open; a backdrop or a second click on its expand button closes it.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components;

public class ShapeGroupToggles : ComponentBase
{
    /// <summary>
    /// Group whose region popup is open, or null when none is.
    /// </summary>
    private string? _open;

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    [Parameter,EditorRequired]
    public IReadOnlyList<string> Groups { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Owned by the parent and changed in place here; it holds hidden group names plus whatever
    /// ShapeOverlays.Toggle records for regions.
    /// </summary>
    [Parameter,EditorRequired]
    public HashSet<string> Hidden { get; set; } = new();

    [Parameter]
    public IReadOnlyList<OverlayShape> Shapes { get; set; } = Array.Empty<OverlayShape>();

    [Parameter]
    public EventCallback OnChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0,"div");
        builder.AddAttribute(1,"class","shape-groups");
        // The position index picks the group's colour class.
        foreach (var (group,index) in Groups.Select((group,index) => (group,index)))
        {
            var regions = ShapeOverlays.Regions(Shapes,group);
            var hiddenCount = ShapeOverlays.HiddenCount(Shapes,group,Hidden);

            builder.OpenElement(2,"span");
            builder.AddAttribute(3,"class","shape-group");

            builder.OpenElement(4,"button");
            builder.AddAttribute(5,"type","button");
            // A group's button is marked active while the group is not in Hidden.
            builder.AddAttribute(6,"class","small " + (Hidden.Contains(group) ? "" : "active"));
            builder.AddAttribute(7,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,() => Toggle(group)));
            builder.OpenElement(8,"span");
            // Colours cycle through four classes: the fifth group (index 4) gets group-0 again.
            builder.AddAttribute(9,"class","shape-dot group-" + index % 4);
            builder.CloseElement();
            builder.AddContent(10,group);
            // The hidden-region badge shows only while the group itself is visible.
            if (hiddenCount > 0 && !Hidden.Contains(group))
            {
                builder.OpenElement(11,"span");
                builder.AddAttribute(12,"class","shape-hidden-count");
                builder.AddContent(13,L["{0} hidden",hiddenCount].Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The expand button appears only when the group has two or more regions.
            if (regions.Count > 1)
            {
                builder.OpenElement(14,"button");
                builder.AddAttribute(15,"type","button");
                builder.AddAttribute(16,"class","small shape-expand " + (_open == group ? "open" : ""));
                builder.AddAttribute(17,"title",L["Show or hide single regions"].Value);
                // Clicking the open group closes its popup; clicking another group moves the popup
                // there.
                builder.AddAttribute(18,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,() => { _open = _open == group ? null : group; }));
                builder.OpenComponent<LucideIcon>(19);
                builder.AddComponentParameter(20,"Name",_open == group ? "chevron-up" : "chevron-down");
                builder.AddComponentParameter(21,"Size",14);
                builder.CloseComponent();
                builder.CloseElement();
            }

            if (_open == group)
            {
                builder.OpenElement(22,"span");
                builder.AddAttribute(23,"class","shape-regions-backdrop");
                // The backdrop closes the popup when clicked.
                builder.AddAttribute(24,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,() => { _open = null; }));
                builder.CloseElement();

                builder.OpenElement(25,"span");
                builder.AddAttribute(26,"class","shape-regions");
                foreach (var region in regions)
                {
                    builder.OpenElement(27,"button");
                    builder.AddAttribute(28,"type","button");
                    builder.AddAttribute(29,"class","small " + (ShapeOverlays.IsHidden(region,Hidden) ? "" : "active"));
                    // Region buttons are disabled while the whole group is hidden.
                    builder.AddAttribute(30,"disabled",Hidden.Contains(group));
                    builder.AddAttribute(31,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,() => ToggleRegion(region)));
                    builder.OpenElement(32,"span");
                    builder.AddAttribute(33,"class","shape-dot group-" + index % 4);
                    builder.CloseElement();
                    builder.AddContent(34,region.Label);
                    builder.CloseElement();
                }
                // "Show all" appears when any region of the group is hidden or the group itself
                // is.
                if (hiddenCount > 0 || Hidden.Contains(group))
                {
                    builder.OpenElement(35,"button");
                    builder.AddAttribute(36,"type","button");
                    builder.AddAttribute(37,"class","small shape-show-all");
                    builder.AddAttribute(38,"onclick",EventCallback.Factory.Create<MouseEventArgs>(this,() => ShowAll(group)));
                    builder.AddContent(39,L["Show all"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task Toggle(string group)
    {
        // Remove returns false when the group was not hidden, and then it is added, so each click
        // flips the state.
        if (!Hidden.Remove(group))
            Hidden.Add(group);
        // The set was changed in place, so this callback is how the parent learns of it.
        await OnChanged.InvokeAsync();
    }

    private async Task ToggleRegion(OverlayShape region)
    {
        ShapeOverlays.Toggle(region, Hidden);
        await OnChanged.InvokeAsync();
    }

    private async Task ShowAll(string group)
    {
        ShapeOverlays.ShowAll(Shapes, group, Hidden);
        await OnChanged.InvokeAsync();
    }
}
