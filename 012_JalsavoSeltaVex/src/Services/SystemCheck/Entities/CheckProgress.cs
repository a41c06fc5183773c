namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// A progress report of a running check.
    /// </summary>
    /// <param name="Message">What the check is doing.</param>
    /// <param name="Percent">How far it is, 0-100.</param>
    public record CheckProgress(string Message, int Percent);
}
