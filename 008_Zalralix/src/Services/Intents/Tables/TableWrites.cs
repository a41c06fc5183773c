using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// The shared shape of the writes aimed at an existing table: resolve it and make
/// sure Zalralix is allowed to change it - a table kept in step by another system
/// (a managed table) can still be looked at, but its content is reconciled and
/// would be overwritten by the next sync, so it is refused with that reason. The
/// measurement ids of a write are checked in the handler, because they are the
/// table's measurements and have to be both non-empty and theirs.
/// </summary>
internal static class TableWrites
{
    public static async Task<(MeasurementBundle? Bundle, Prerequisite? Prerequisite)> Writable(
        IMeasurementService measurements,
        string? bundleId)
    {
        // A null, empty or blank id skips the lookup and is reported as a missing table, with the
        // id as given.
        var bundle = string.IsNullOrWhiteSpace(bundleId) ? null : await measurements.GetMeasurementBundle(bundleId!);
        if (bundle is null)
        {
            return (null, Prerequisite.Unmet("table", $"There is no table '{bundleId}' in the open database."));
        }

        // A table found but managed is still returned with the refusal, so callers may show it
        // while refusing the write.
        return bundle.ManagedBy is null
            ? (bundle, null)
            : (bundle, Prerequisite.Unmet("table",
                $"The table '{bundle.Name}' is kept in step by {bundle.ManagedBy} and cannot be changed in Zalralix."));
    }
}
