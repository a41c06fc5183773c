namespace Zalralix.Services;

/// <summary>
/// What is wrong with a grid as placed, if anything.
/// </summary>
public enum GridProblem
{
    /// <summary>
    /// No problem; the grid can be used.
    /// </summary>
    None,
    TooFewCells,
    CornersCollinear,
    WrongOrder,
    NotConvex,
    PatchOutsideCell,
    PatchOutsideImage
}
