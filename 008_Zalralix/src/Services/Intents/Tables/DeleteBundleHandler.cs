
namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// <see cref="DeleteBundle"/>: only against an open database with an active recycle bin, only a
/// breadcrumb other systems hold clear, and only a time that no attached job run holds.
/// </summary>
public sealed class DeleteBundleHandler(IMeasurementService measurements, IRecycleBinService recycleBin)
    : IntentHandler<DeleteBundle>
{
    /// <inheritdoc />
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        DeleteBundle intent, IntentContext context)
    {
        // Without an active recycle bin nothing is deleted at all; a move is the only kind of
        // delete this intent makes.
        if (!recycleBin.IsAvailable)
        {
            return [Prerequisite.Unmet("recycle bin",
                "There is no recycle bin here, and Zalralix does not delete a table for good on request.")];
        }
        // Writable reports a missing or read-only table as a problem, so the bundle it returns is
        // only used when problem is null.
        var (bundle, problem) = await TableWrites.Writable(measurements, intent.BundleId);
        if (problem is not null)
        {
            return [problem];
        }
        // JobsHolding resolves with an answer on every path; a null here is an impossible future
        // version's payload, and it is read as no hold rather than as a crash.
        var holding = await recycleBin.GetJobsHoldingReadings(intent.BundleId);
        // Only runs still open in a job window block the move; runs that are merely attached are
        // recorded in RunAsync instead.
        return holding?.OpenJobNames is { Count: > 0 } open
            ? [Prerequisite.Unmet("workflows", OpenRuns(bundle!.Name, open))]
            : [Prerequisite.Met("table")];
    }

    /// <inheritdoc />
    protected override async Task RunAsync(DeleteBundle intent, IntentContext context)
    {
        var bundle = await measurements.GetMeasurementBundle(intent.BundleId);
        context.Step($"move table '{bundle.Name}' into the recycle bin");
        // Gathered before the move, so the record names the runs that held it.
        var runs = (await recycleBin.GetJobsHoldingReadings(intent.BundleId)).JobNames;
        bool moved;
        try
        {
            moved = await recycleBin.RecycleTable(intent.BundleId);
        }
        catch (RecycleRefusedException refused)
        {
            // Defence in depth: CheckAsync asks the same question just now, and a run cannot open
            // between the ask and the move on one dispatch thread.
            throw new InvalidOperationException(OpenRuns(bundle.Name, refused.JobNames));
        }
        // False means the bin kept the table, for instance one that another system keeps in step.
        if (!moved)
        {
            throw new InvalidOperationException(
                $"The table '{bundle.Name}' was not moved into the recycle bin; a table kept in step by another system stays.");
        }
        context.Output["bundleId"] = intent.BundleId;
        context.Output["name"] = bundle.Name;
        context.Output["recycleBinDays"] = recycleBin.RetentionDays;
        if (runs.Count > 0)
        {
            // Left out when no run held the table, so the output only names runs when there are
            // any.
            context.Output["markedWorkflowRuns"] = runs;
        }
    }

    /// <summary>
    /// With one run this reads "workflow run 'A' … close that window", and with two "workflow runs
    /// 'A', 'B' … close those windows".
    /// </summary>
    private static string OpenRuns(string name, IReadOnlyCollection<string> runs) =>
        $"The table '{name}' holds readings of the workflow run{(runs.Count == 1 ? "" : "s")} "
        + $"{string.Join(", ", runs.Select(run => $"'{run}'"))}, open in a job window; close "
        + $"{(runs.Count == 1 ? "that window" : "those windows")} first. Nothing was deleted.";
}
