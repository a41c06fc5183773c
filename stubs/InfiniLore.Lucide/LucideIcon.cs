// Stand-in for InfiniLore.Lucide (not served): the LucideIcon component, drawing the SVGs of the npm lucide-static package (icons/, ISC licence).
using InfiniLore.Lucide.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace InfiniLore.Lucide;

public class LucideIcon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Size { get; set; } = 24;
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddMarkupContent(0, LucideSvg.Render(Name, Size, Class));
}
