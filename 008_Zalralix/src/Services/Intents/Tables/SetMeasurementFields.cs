namespace Zalralix.Services.Intents.Tables
{
    using System.ComponentModel;

    /// <summary>Sets the fields of measurements — project, batch, customer, comment and further categories (tags) — the way editing them in the table does.</summary>
    /// <remarks>A value sets the field, an empty string clears it, an omitted field stays as it is; a category value that does not exist yet is created (the category itself must exist). Every change goes into the measurements' history, and get_measurements shows the result as Meta_Project, Meta_Batch, Meta_Customer, Meta_Comments and Meta_&lt;category&gt;.</remarks>
    /// <param name="BundleId">Table (bundle) id.</param>
    /// <param name="MeasurementIds">Ids of the measurements to change; omitted: every measurement of the table.</param>
    /// <param name="Project">Project; empty clears it.</param>
    /// <param name="Batch">Batch; empty clears it.</param>
    /// <param name="Customer">Customer; empty clears it.</param>
    /// <param name="Comments">Comment; empty clears it.</param>
    /// <param name="Categories">Further categories, keyed by category name or id (e.g. Material), each with its value; empty clears it.</param>
    /// <example><code>await intents.RunAsync(new SetMeasurementFields("3f2a1c9b", Project: "Engine block 12", Categories: new() { ["Material"] = "GJL-250" }));</code></example>
    [Intent("set_measurement_fields", "Set fields of measurements", Access = IntentAccess.Write, History = IntentHistory.None)]
    [Description("Sets project, batch, customer, comment and further categories (tags) of measurements, as editing them in the table does: of the measurements measurementIds of the table bundleId, or of every measurement of the table when measurementIds is omitted. A value sets the field, an empty string clears it, an omitted field stays as it is. A category value that does not exist yet is created; the category itself must exist (categories: keyed by category name or id). Every change goes into the measurements' history. get_measurements shows the result as Meta_Project, Meta_Batch, Meta_Customer, Meta_Comments and Meta_<category>.")]
    public sealed record SetMeasurementFields(
        [property: Description("Table (bundle) id.")] string BundleId,
        [property: Description("Ids of the measurements to change; omitted: every measurement of the table.")] IReadOnlyList<string>? MeasurementIds = null,
        [property: Description("Project; empty clears it.")] string? Project = null,
        [property: Description("Batch; empty clears it.")] string? Batch = null,
        [property: Description("Customer; empty clears it.")] string? Customer = null,
        [property: Description("Comment; empty clears it.")] string? Comments = null,
        [property: Description("Further categories, keyed by category name or id (e.g. Material), each with its value; empty clears it.")] Dictionary<string, string>? Categories = null) : IIntent;
}
