/*
 * Holds an error code and message; instances compare equal by value.
 */
namespace Jalsavo.ElementsHub.Business.MeasurementRuns
{
    public sealed record MeasurementRunError(string Code, string Message);
}
