using System.ComponentModel;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// Moves a table - a measurement bundle - with all its readings to the database's
/// recycle bin, where the user can restore it for the bin's retention days: nothing
/// is deleted for good. Workflow runs holding readings of the table keep their
/// verdicts and are marked as missing that data until the table is restored.
/// </summary>
[Intent("delete_bundle", "Move a table to the recycle bin", Access = IntentAccess.Write, History = IntentHistory.None, Needs = IntentSpecialRight.Delete)]
[Description("Moves a table (bundle) with all its measurements into the recycle bin, where the user can restore it for the bin's retention days; nothing is deleted for good. Workflow runs holding readings of the table keep their verdicts and are marked as missing that data until the table is restored (output markedWorkflowRuns). Refused while such a run is open in a job window, and for a table kept in step by another system. Needs a key with the Delete right.")]
public sealed record DeleteBundle(
    [property: Description("Table (bundle) id.")] string BundleId) : IIntent;
