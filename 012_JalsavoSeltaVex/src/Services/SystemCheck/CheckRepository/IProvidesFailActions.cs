namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository
{
    /// <summary>
    /// Provides fail actions a check can display when failed.
    /// </summary>
    public interface IProvidesFailActions
    {
        /// <summary>
        /// Gets the available actions to the check to attempt resolving the failed check.
        /// </summary>
        /// <returns>Returns a list of available fail actions.</returns>
        IReadOnlyList<CheckFailAction> GetFailActions();
    }
}
