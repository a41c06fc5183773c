namespace CorUI.Controls
{
    /// <summary>
    /// How <see cref="ImageCompare"/> composites the before/after images.
    /// </summary>
    public enum ImageCompareMode
    {
        /// <summary>Opacity cross-fade driven by the position. No split line.</summary>
        Blend,

        /// <summary>Clip-wipe reveal with a draggable divider and labels.</summary>
        Wipe,

        /// <summary>Quick before/after flip at the position.</summary>
        Blink,

        /// <summary>
        /// Blend mode that shows changed areas as a mask, as this mode's name says; it carries no
        /// further documentation.
        /// </summary>
        DiffMask,

        /// <summary>Linear-light (before − after) subtraction, precise but dark for small changes.</summary>
        Subtract,

        /// <summary>Linear-light difference amplified into a heat colormap.</summary>
        Heatmap,

        /// <summary>Like <see cref="Blend"/>, but re-lights the areas that actually changed (dark on dark UIs) and ghosts the unchanged background.</summary>
        InvertBlend,

        /// <summary>Per-cell patchwork: adjacent cells from before and after.</summary>
        Checkerboard,

        /// <summary>Checkerboard where each after-cell's color is replaced with its Sobel-gradient-magnitude edge map.</summary>
        EdgeOverlay,
    }
}
