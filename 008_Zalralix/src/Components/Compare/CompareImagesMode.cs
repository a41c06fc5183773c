namespace Zalralix.Components.Compare;

/// <summary>
/// How two textures are shown when placed over one another in the Compare Images dialog. MetrView 2 offered
/// exactly these modes (they live in the <c>HeightMapCompareSelectionType</c> enum of its ImageLab).
/// </summary>
public enum CompareImagesMode
{
    /// <summary>Left and right side by side with a draggable middle line.</summary>
    SideBySide,

    /// <summary>Both textures averaged, the classic 50/50 overlay.</summary>
    Blend,

    /// <summary>Left half of the left texture, right half of the right one, joined by a line.</summary>
    Wipe,

    /// <summary>The difference between the two textures, with an adjustable amplification.</summary>
    DiffMask,

    /// <summary>Left minus right, shown as colour deviation around neutral grey.</summary>
    Subtract,

    /// <summary>The per pixel change as an INFERNO falsecolor map.</summary>
    Heatmap,

    /// <summary>One texture inverted blended over the other, a high contrast blend for spotting changes.</summary>
    InvertBlend,

    /// <summary>The two textures interleaved 8 px squares.</summary>
    Checkerboard,

    /// <summary>The edges of the right texture drawn over the left one.</summary>
    EdgeOverlay
}
