namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// The status of a system check or system check run.
    /// </summary>
    public enum SystemCheckStatus
    {
        /// <summary>
        /// An unknown check state.
        /// </summary>
        Unknown,
        /// <summary>
        /// The system check/run is currently initializing.
        /// </summary>
        Initializing,
        /// <summary>
        /// The system check/run is initialized but has not run.
        /// </summary>
        Initialized,
        /// <summary>
        /// The system check/run is actively running.
        /// </summary>
        Running,
        /// <summary>
        /// The system check/run has completed successfully.
        /// </summary>
        Passed,
        /// <summary>
        /// The system check/run passed by a margin with an informing warning displayed to the user.
        /// </summary>
        Warning,
        /// <summary>
        /// The system check/run has failed.
        /// </summary>
        Failed,
        /// <summary>
        /// The system check/run is informing the user of a non-critical state of the check.
        /// </summary>
        Info
    }
}
