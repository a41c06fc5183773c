using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;

namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// The state and outcome of one check within a <see cref="SystemCheckRun"/>.
    /// </summary>
    public class SystemCheckResult
    {
        public SystemCheckResult(int runIdentifier, ISystemCheck check)
        {
            RunIdentifier = runIdentifier;
            Check = check;
        }

        /// <summary>
        /// The position of the check within its run, from 1.
        /// </summary>
        public int RunIdentifier { get; }

        /// <summary>
        /// The check.
        /// </summary>
        public ISystemCheck Check { get; }

        /// <summary>
        /// The current status of the check.
        /// </summary>
        public SystemCheckStatus Status { get; set; } = SystemCheckStatus.Unknown;

        /// <summary>
        /// The details in the run's UI culture.
        /// </summary>
        public string? Details { get; set; }

        /// <summary>
        /// The details in English.
        /// </summary>
        public string? DetailsEnglish { get; set; }

        /// <summary>
        /// The last reported progress, 0-100.
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// The text of the last reported progress.
        /// </summary>
        public string? ProgressText { get; set; }
    }
}
