/*
 * Handles the export_job intent, which writes a job to a file in a chosen format. CheckAsync
 * confirms that the job exists and that Format matches one of the ids returned by the export
 * service's GetFormats. RunAsync logs a step, then passes the job, format, path and cancellation
 * token to Export. It returns the written path, plus any warnings.
 */
using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>Writes a job to a file in a chosen format.</summary>
[Intent("export_job", "Export a job",
    Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Writes a job to a file: the PDF report (zalralix.job.pdf), CSV (zalralix.job.csv-readings, zalralix.job.csv-summary), JSON (zalralix.job.json) or the id of a porter job exporter.")]
public sealed record ExportJob(
    [property: Description("Job id.")] string JobId,
    [property: Description("Full path of the file to write.")] string Path,
    [property: Description("Export format id (default: the PDF report).")]
    string Format = "zalralix.job.pdf") : IJobScopedIntent;

/// <summary>Renders the job through <see cref="IJobExportService"/>.</summary>
public sealed class ExportJobHandler : IntentHandler<ExportJob>
{
    private readonly IJobService jobs;
    private readonly IJobExportService exports;

    public ExportJobHandler(IJobService jobs, IJobExportService export)
    {
        this.jobs = jobs;
        this.exports = export;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        ExportJob intent, IntentContext context)
    {
        // The job is checked first. When it is missing, the format lookup is skipped, so exactly
        // one prerequisite is returned either way.
        if (await jobs.GetJob(intent.JobId) is null)
            return new[] { Prerequisite.Unmet("job", $"There is no job '{intent.JobId}'.") };
        var formats = await exports.GetFormats();
        // Ids are compared exactly with ==, so "zalralix.job.PDF" would not match
        // "zalralix.job.pdf". The unmet message lists every available id.
        return formats.Any(format => format.Id == intent.Format)
            ? new[] { Prerequisite.Met("format") }
            : new[] { Prerequisite.Unmet("format", $"Unknown format '{intent.Format}'. Available: {string.Join(", ", formats.Select(format => format.Id))}.") };
    }

    protected override async Task RunAsync(ExportJob intent, IntentContext context)
    {
        var job = (await jobs.GetJob(intent.JobId))!;
        context.Step($"export {job.Name} as {intent.Format}");
        var result = await exports.Export(job, intent.Format, intent.Path, context.CancellationToken);
        // Reports the path returned by the exporter rather than echoing intent.Path.
        context.Output["path"] = result.Path;
        // The warnings key is added only when there is at least one warning, so callers cannot
        // rely on it being present.
        if (result.Warnings.Count > 0) context.Output["warnings"] = result.Warnings;
    }
}
