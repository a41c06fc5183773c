namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// Options of a system check.
    /// </summary>
    public class SystemCheckOptions
    {
        /// <summary>
        /// Check-specific options by name; values are strings that each check reads itself.
        /// </summary>
        public Dictionary<string, string> Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When true a failing check reports a warning instead.
        /// </summary>
        public bool ErrorIsWarning { get; set; }

        /// <summary>
        /// A time limit replacing the check's own.
        /// </summary>
        public TimeSpan? Timeout { get; set; }
    }
}
