using System.ComponentModel;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>Renames a table - the same event as renaming it in the tree.</summary>
[Intent("rename_bundle", "Rename a table", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Renames a table (bundle); its open windows take the new name.")]
public sealed record RenameBundle(
    [property: Description("Table (bundle) id.")] string BundleId,
    [property: Description("The new name.")] string Name) : IIntent;
