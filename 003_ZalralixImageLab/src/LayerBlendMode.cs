namespace Zalralix.ImageLab;

/// <summary>How a layer combines with the ones it lies over.</summary>
public enum LayerBlendMode
{
    /// <summary>
    /// Normal is the default, with the value zero.
    /// </summary>
    Normal,
    Multiply,
    Screen,
    Overlay,
}
