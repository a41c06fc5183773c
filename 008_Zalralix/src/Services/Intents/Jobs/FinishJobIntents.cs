/*
 * Handles the finish_job intent, which completes a job and reports its overall verdict. CheckAsync
 * first requires that the job exists. Unless AllowOpenSteps is set, it walks the template
 * snapshot's nodes and evaluates the job. It then refuses if any non-group node is not marked
 * complete, naming each open node. RunAsync completes the job through the recorder and outputs its
 * overall verdict.
 */
using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>Finishes a running job and reports its verdict.</summary>
[Intent("finish_job", "Finish a job",
    Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Marks a job as completed and returns its final verdict. Refuses while steps are open (a missing reading, answer or required photo) unless allowOpenSteps is set.")]
public sealed record FinishJob(
    [property: Description("Job id.")] string JobId,
    [property: Description("Finish even though steps are open; the job is then judged on what was recorded.")]
    bool AllowOpenSteps = false) : IJobScopedIntent;

/// <summary>Completes the job and reports its verdict.</summary>
public sealed class FinishJobHandler : IntentHandler<FinishJob>
{
    private readonly IJobService jobs;
    private readonly JobRecorder recorder;

    public FinishJobHandler(IJobService jobs, JobRecorder recorder)
    {
        this.jobs = jobs;
        this.recorder = recorder;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        FinishJob intent, IntentContext context)
    {
        var job = await jobs.GetJob(intent.JobId);
        if (job is null)
            return new[] { Prerequisite.Unmet("job", $"There is no job '{intent.JobId}' in the open database (list_jobs).") };
        // With AllowOpenSteps the evaluation is skipped entirely, so the job only has to exist.
        if (intent.AllowOpenSteps)
            return new[] { Prerequisite.Met("job") };

        // When there is no template snapshot, the walk runs over an empty list, nothing counts as
        // open, and the check passes.
        var walked = JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes ?? new List<JobNode>());
        var evaluation = await jobs.Evaluate(job);
        var names = JobLookup.PointNames(walked, job.PartSnapshots);
        // Group nodes are never counted. GetValueOrDefault yields null for a node missing from
        // NodeComplete, and "is not true" treats both missing and false as open.
        var open = walked
            .Where(node => node.Kind != JobNodeKind.Group
                           && evaluation.NodeComplete.GetValueOrDefault(node.NodeId) is not true)
            .Select(node => string.IsNullOrWhiteSpace(node.Name) ? names.GetValueOrDefault(node.NodeId) ?? node.NodeId : node.Name)
            .ToList();

        return open.Count == 0
            ? new[] { Prerequisite.Met("job") }
            : new[] { Prerequisite.Unmet("steps", $"{open.Count} step(s) are open: {string.Join(", ", open)}. Record them, or pass allowOpenSteps=true to finish anyway.") };
    }

    protected override async Task RunAsync(FinishJob intent, IntentContext context)
    {
        var finished = await recorder.Complete(intent.JobId);
        // The verdict is null when the recorder returns null or the job has no overall verdict.
        context.Output["verdict"] = finished?.OverallVerdict?.ToString();
    }
}
