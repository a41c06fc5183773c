namespace Zalralix.Pages;

/// <summary>
/// What is shown around a measurement image in the full screen image viewer. MetrView 2 offered the same
/// three (<c>ImageDisplayTypes</c>).
/// </summary>
public enum ViewerBackground
{
    /// <summary>
    /// Zero value, so an unset background is the checkerboard.
    /// </summary>
    Checkerboard,
    Black,
    White
}
