using System.ComponentModel;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// Sets the named fields of the table's measurements - each a category the table has
/// declared (project, batch, customer or any category), stored the way the table
/// editor stores it: a special field on the rows themselves, any other as a field on
/// the table with the category's value. What is not named is left as it is, as are
/// the table's columns, its column order and its filter - the view stays drawn the
/// way it was, which is the rule for writes that name particular rows.
/// </summary>
[Intent("set_measurement_fields", "Set measurement fields", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Sets the named fields of a table's measurements - each a category the table declares (project, batch, customer or any other). Every listed measurement gets the one given value. Special fields (project, batch, customer) are columns of the measurement; other category values are stored on its table. Fields left out are untouched - so are the table's columns, its column order and its filter.")]
public sealed record SetMeasurementFields(
    [property: Description("Table (bundle) id.")] string BundleId,
    [property: Description("Measurement ids, as in OpenTable's compactMeasurements[].id (or measurement.id). No ids means every measurement of the table; ids that are not its are dropped. An empty list sets nothing and is refused.")] IReadOnlyList<string>? MeasurementIds = null,
    [property: Description("Set the project field to this; \"\" clears it.")] string? Project = null,
    [property: Description("Set the batch field to this; \"\" clears it.")] string? Batch = null,
    [property: Description("Set the customer field to this; \"\" clears it.")] string? Customer = null,
    [property: Description("Set more fields, by category id or name, to the given value; date values are YYYY-MM-DD. An unknown field or dates in a window the table is after are refused. \"\" clears the field on every listed measurement; a field with categorySource=\"serialNumber\" is read-only and cannot be set - leave it out.")] Dictionary<string, string>? Categories = null,
    [property: Description("Set the comments to this text; \"\" clears them.")] string? Comments = null) : IIntent;
