/*
 * Answers the get_job intent: CheckAsync reports prerequisites through JobLookup.JobExists for the
 * given id, and RunAsync loads that job, turns it into the export representation and writes a
 * trimmed projection of it to context.Output under "job".
 */
using System.ComponentModel;

using Zalralix.Porters;
using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Shows a job's result: header values, every step with its readings and rule outcomes,
/// and the job-wide criteria.
/// </summary>
[Intent("get_job", "Show a job's result", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Returns a job with its header values, every step (id, completion, verdict, readings, rule outcomes) and the job-wide criteria.")]
public sealed record GetJob(
    [property: Description("Job id (list_jobs).")] string JobId) : IIntent;

/// <summary>
/// Uses the export serialization — one representation of a job, not two.
/// </summary>
public sealed class GetJobHandler : IntentHandler<GetJob>
{
    /// <summary>
    /// Used twice per request: by CheckAsync for the existence check and by RunAsync to load the
    /// job.
    /// </summary>
    private readonly IJobService _jobs;
    private readonly JobExportBuilder _builder;

    /// <summary>
    /// Creates the handler.
    /// </summary>
    public GetJobHandler(IJobService jobs, JobExportBuilder builder)
    {
        _jobs = jobs;
        _builder = builder;
    }

    /// <inheritdoc />
    protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(GetJob intent, IntentContext context) =>
        JobLookup.JobExists(_jobs, intent.JobId);

    /// <inheritdoc />
    protected override async Task RunAsync(GetJob intent, IntentContext context)
    {
        var job = await _jobs.GetJob(intent.JobId);
        // The context's cancellation token is passed on, so a cancelled intent can end the export
        // build.
        var exported = await _builder.Build(job, context.CancellationToken);

        // Members copied as exported.X keep their PascalCase names (Id, Name), while header,
        // metrics, rules and steps are named in lowercase explicitly. Steps are flattened through
        // AllSteps(), and each reading is cut down to MeasurementId, Values and Texts.
        context.Output["job"] = new
        {
            exported.Id,
            exported.Name,
            exported.TemplateName,
            exported.Status,
            exported.Verdict,
            exported.Operator,
            header = exported.Header,
            metrics = exported.Metrics,
            rules = exported.Rules,
            steps = exported.AllSteps().Select(step => new
            {
                step.Id,
                step.Name,
                step.Kind,
                step.Group,
                step.Complete,
                step.Skipped,
                step.Verdict,
                step.Answer,
                readings = step.Readings.Select(reading => new { reading.MeasurementId, reading.Values, reading.Texts }),
                rules = step.Rules
            })
        };
    }
}
