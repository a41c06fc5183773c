/*
 * Checks that a rename has a non-blank name and a writable table, then renames the table through
 * the measurement service, reading the old name first so that both names can be reported once the
 * change is made.
 */
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// Checks and runs <see cref="RenameBundle"/>: the tree event renames the table and
/// every window on it follows.
/// </summary>
public sealed class RenameBundleHandler(IMeasurementService measurements) : IntentHandler<RenameBundle>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        RenameBundle intent,
        IntentContext context)
    {
        if (string.IsNullOrWhiteSpace(intent.Name))
        {
            return [Prerequisite.Unmet("name", "Pass the new name of the table.")];
        }

        var (_, writable) = await TableWrites.Writable(measurements, intent.BundleId);
        return writable is null ? [Prerequisite.Met("table")] : [writable];
    }

    protected override async Task RunAsync(RenameBundle intent, IntentContext context)
    {
        var bundle = await measurements.GetMeasurementBundle(intent.BundleId);
        var previous = bundle?.Name;
        context.Step($"rename '{previous}' to '{intent.Name.Trim()}'");

        // The step text and the output use the trimmed name, but the service gets the name exactly
        // as passed. A false return is reported as the table being missing.
        if (!await measurements.RenameMeasurementBundle(intent.BundleId, intent.Name))
        {
            throw new InvalidOperationException($"There is no table '{intent.BundleId}' in the open database.");
        }

        context.Output["bundleId"] = intent.BundleId;
        context.Output["name"] = intent.Name.Trim();
        context.Output["previousName"] = previous;
    }
}
