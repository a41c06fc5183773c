/*
 * Reasons a listing can fail, with None meaning no problem.
 */
namespace Zalralix.Services.Open;

public enum ListingProblem
{
    None,
    NotFound,
    AccessDenied,
    TimedOut,
    Unreachable
}
