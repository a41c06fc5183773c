using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>Rules of the live view shared by its panes.</summary>
public static class LiveImages
{
    /// <summary>
    /// An overlay is drawn only over the frame it was measured on: its size must match the live
    /// frame's, or its rectangles would land in the wrong places. An unknown frame size draws it.
    /// </summary>
    public static bool Fits(ShapeOverlay overlay, (int Width, int Height)? frameSize) =>
        frameSize is not { } size || (overlay.Width == size.Width && overlay.Height == size.Height);
}
