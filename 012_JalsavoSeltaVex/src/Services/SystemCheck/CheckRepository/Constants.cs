namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository
{
    /// <summary>
    /// Shared values of the built-in checks.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The symbol that starts a passed detail line.
        /// </summary>
        public const string PassedSymbol = "☑\uFE0F";
    }
}
