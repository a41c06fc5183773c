using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services;

/// <summary>
/// Stand-in <see cref="IJobService"/> for hosts that ship no real jobs store,
/// so the service resolves and job browsing degrades gracefully instead of
/// faulting — the same pattern <see cref="Zalralix.Services.NoOpElementsHubService"/>
/// uses for the hub.
/// </summary>
/// <remarks>
/// Nothing is saved and nothing is listed. <see cref="CreateTemplate"/> hands
/// the template back and <see cref="CreateJobFromTemplate"/> returns a new,
/// unsaved job carrying only its name.
/// </remarks>
public class NoOpJobService : IJobService
{
    // Nothing ever changes, so nothing raises the events.
    public event Action? OnTemplatesChanged
    {
        add { }
        remove { }
    }

    public event Action? OnJobsChanged
    {
        add { }
        remove { }
    }

    public event Action<string>? JobChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Always null, and the change delegate is never run.
    /// </summary>
    public Task<Job?> ChangeJob(string jobId, Func<Job, Task> change) => Task.FromResult<Job?>(null);

    public Task<IEnumerable<JobTemplate>> GetTemplates() => Task.FromResult<IEnumerable<JobTemplate>>(Array.Empty<JobTemplate>());

    public Task<JobTemplate?> GetTemplate(string id) => Task.FromResult<JobTemplate?>(null);

    /// <summary>
    /// Hands back the same template unsaved, so GetTemplate will not find it afterwards.
    /// </summary>
    public Task<JobTemplate> CreateTemplate(JobTemplate template) => Task.FromResult(template);

    public Task UpdateTemplate(JobTemplate template) => Task.CompletedTask;

    /// <summary>
    /// False reports that nothing was deleted.
    /// </summary>
    public Task<bool> DeleteTemplate(string id) => Task.FromResult(false);

    public Task<IEnumerable<Job>> GetJobs() => Task.FromResult<IEnumerable<Job>>(Array.Empty<Job>());

    public Task<Job?> GetJob(string id) => Task.FromResult<Job?>(null);

    /// <summary>
    /// Only Name is set; template, bundle, header and operator arguments are ignored, and the job
    /// is not saved.
    /// </summary>
    public Task<Job> CreateJobFromTemplate(string templateId, string jobName, string? targetBundleId = null, IReadOnlyDictionary<string, string>? headerValues = null, string? operatorName = null) => Task.FromResult(new Job { Name = jobName });

    /// <summary>
    /// Null, since no template exists to clone.
    /// </summary>
    public Task<JobTemplate?> DuplicateTemplate(string id, string name) => Task.FromResult<JobTemplate?>(null);

    public Task<Dictionary<string, JobReading>> LoadReadings(Job job) => Task.FromResult(new Dictionary<string, JobReading>());

    /// <summary>
    /// Returns a new, empty evaluation whatever job or readings are passed.
    /// </summary>
    public Task<JobEvaluation> Evaluate(Job job, IReadOnlyDictionary<string, JobReading>? readings = null)
        => Task.FromResult(new JobEvaluation());

    public Task UpdateJob(Job job) => Task.CompletedTask;

    public Task<bool> DeleteJob(string id) => Task.FromResult(false);

    public Task<JobVerdict?> EvaluateReading(string referenceId, string metricId, double value) => Task.FromResult<JobVerdict?>(null);

    public Task UpdateDataState(IReadOnlyCollection<string>? touched, string? deletedBy = null, string? table = null, bool leaving = false) => Task.CompletedTask;
}
