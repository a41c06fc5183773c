using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services;

/// <summary>
/// Job templates and the jobs run against them, with change events.
/// </summary>
public interface IJobService
{
    /// <summary>A template changed.</summary>
    event Action? OnTemplatesChanged;

    /// <summary>The set of jobs changed.</summary>
    event Action? OnJobsChanged;

    /// <summary>The job with the given id changed.</summary>
    event Action<string>? JobChanged;

    /// <summary>
    /// Null result means no job with that id was found to change.
    /// </summary>
    Task<Job?> ChangeJob(string jobId, Func<Job, Task> change);

    #region templates

    Task<IEnumerable<JobTemplate>> GetTemplates();

    Task<JobTemplate?> GetTemplate(string id);

    Task<JobTemplate> CreateTemplate(JobTemplate template);

    Task UpdateTemplate(JobTemplate template);

    Task<bool> DeleteTemplate(string id);

    #endregion

    #region jobs (a live run against a template)

    Task<IEnumerable<Job>> GetJobs();

    Task<Job?> GetJob(string id);

    /// <summary>
    /// Creates a job from a template. <paramref name="targetBundleId"/> is set
    /// when the job targets an existing bundle.
    /// </summary>
    Task<Job> CreateJobFromTemplate(string templateId, string jobName, string? targetBundleId = null, IReadOnlyDictionary<string, string>? headerValues = null, string? operatorName = null);

    /// <summary>Clone of a template saved under <paramref name="name"/>.</summary>
    Task<JobTemplate?> DuplicateTemplate(string id, string name);

    /// <summary>
    /// Keyed by string; the empty dictionary is the result when there are no readings.
    /// </summary>
    Task<Dictionary<string, JobReading>> LoadReadings(Job job);

    /// <summary>
    /// Readings may be passed in to skip loading them again; null leaves loading to the
    /// implementation.
    /// </summary>
    Task<JobEvaluation> Evaluate(Job job, IReadOnlyDictionary<string, JobReading>? readings = null);

    Task UpdateJob(Job job);

    Task<bool> DeleteJob(string id);

    /// <summary>
    /// Null means no verdict for that reference and metric.
    /// </summary>
    Task<JobVerdict?> EvaluateReading(string referenceId, string metricId, double value);

    /// <summary>
    /// Brings the jobs holding the given readings (all jobs with null) in line with where their data is:
    /// in the table, in the recycle bin, or gone. With <paramref name="leaving"/> the readings are about to
    /// move to the bin.
    /// </summary>
    Task UpdateDataState(IReadOnlyCollection<string>? touched, string? deletedBy = null, string? table = null, bool leaving = false);

    #endregion

    /// <summary>
    /// Default body does nothing, so implementers need not override it.
    /// </summary>
    public void Reset() { }
}
