using System.ComponentModel;

using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Lists the jobs of the open database — what was run, whether it passed and how far it is.
/// </summary>
[Intent("list_jobs", "List jobs", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Lists the jobs of the open database, newest first, with status, verdict and progress.")]
public sealed record ListJobs(
    [property: Description("Only jobs with this status: Draft, InProgress, Completed or Aborted.")] string Status = null,
    [property: Description("How many jobs at most (default 50).")] int Limit = 50) : IIntent;

/// <summary>
/// Lists jobs — summaries without step detail, so that even many jobs stay readable.
/// </summary>
public sealed class ListJobsHandler : IntentHandler<ListJobs>
{
    private readonly IJobService _jobs;

    /// <summary>
    /// Creates the handler.
    /// </summary>
    public ListJobsHandler(IJobService jobs) => _jobs = jobs;

    /// <inheritdoc />
    protected override async Task RunAsync(ListJobs intent, IntentContext context)
    {
        // A null status keeps every job; any other value matches the status name
        // case-insensitively, so an unknown name yields an empty list rather than an error.
        var selected = (await _jobs.GetJobs())
            .Where(job => intent.Status is null ||
                          string.Equals(job.Status.ToString(), intent.Status, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(job => job.CreatedAt)
            .Take(Math.Clamp(intent.Limit, 1, 500))
            .ToList();

        // Jobs are evaluated one after another, each awaited before the next, so summaries keep
        // the newest-first order of the selection.
        var summaries = new List<object>();
        foreach (var job in selected)
            summaries.Add(JobLookup.Summary(job, await _jobs.Evaluate(job, null)));

        context.Output["jobs"] = summaries;
    }
}
