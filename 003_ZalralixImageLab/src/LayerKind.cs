namespace Zalralix.ImageLab;

/// <summary>The kinds the host can carry, as flags so a step can accept or emit more than one.</summary>
[Flags]
public enum LayerKind
{
    /// <summary>A picture, optionally with an alpha channel.</summary>
    Image = 1,

    /// <summary>A selection: white marks the area a step works on.</summary>
    Mask = 2,

    /// <summary>A numeric value per pixel.</summary>
    Raw = 4,

    /// <summary>Discrete objects, one id per pixel.</summary>
    Labels = 8,

    /// <summary>Points, lines and shapes drawn over the picture.</summary>
    Vector = 16,

    /// <summary>
    /// Any holds every flag, so a test like (kind &amp; Any) != 0 matches every kind.
    /// </summary>
    /// <summary>An adjustment layer: it draws no pixels, it only changes how the layers under it show.</summary>
    Adjustment = 32,

    Any = Image | Mask | Raw | Labels | Vector,
}
