namespace Zalralix.Services;

/// <summary>
/// The outline of a grid.
/// </summary>
public enum GridShape
{
    /// <summary>
    /// Square outline.
    /// </summary>
    Square,
    Circle
}
