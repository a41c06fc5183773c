using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;

namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// A suite of system checks run together.
    /// </summary>
    public class SystemCheckRun
    {
        private readonly List<SystemCheckResult> results = [];

        /// <summary>
        /// One result per added check, in the order they were added.
        /// </summary>
        public IReadOnlyList<SystemCheckResult> Results => results;

        /// <summary>
        /// True when no check has failed.
        /// </summary>
        public bool Passed => results.All(r => r.Status != SystemCheckStatus.Failed);

        /// <summary>
        /// Adds a check to the run.
        /// </summary>
        /// <returns>The result entry of the check.</returns>
        public SystemCheckResult AddSystemCheck(ISystemCheck check)
        {
            var result = new SystemCheckResult(results.Count + 1, check);
            results.Add(result);
            return result;
        }
    }
}
