using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Services;

/// <summary>
/// Surfaces a new OMA schema this app has not seen before and lets the user
/// either accept its metric list as-is, refine it, or adopt an existing schema.
/// </summary>
public interface ISchemaImportInteraction
{
    /// <summary>
    /// A null result means no schema was settled on.
    /// </summary>
    Task<DeviceSchema?> HandleUnknownSchema(UnknownSchemaContext context);

    /// <summary>
    /// Asks the user to pick which installed importer should handle a
    /// given file, given that more than one says it can.
    /// </summary>
    Task<int?> ChooseImporter(ImporterChoiceContext context)
        => Task.FromResult(context.Options.Count > 0 ? (int?)0 : null);

    /// <summary>
    /// Asks the user how to handle a reimport where some of the incoming
    /// sources are already present in the bundle. Defaults to
    /// <see cref="ReimportResolution.KeepAll"/> when nothing resolves the prompt.
    /// </summary>
    Task<ReimportResolution> ResolveReimport(ReimportContext context)
        => Task.FromResult(ReimportResolution.KeepAll);
}

/// <summary>
/// Hash and MetricIds describe the incoming file; BestGuessMetrics is a guess offered to the user,
/// not confirmed metrics.
/// </summary>
public record UnknownSchemaContext(
    string FileName,
    string Hash,
    IReadOnlyList<string> MetricIds,
    IReadOnlyList<Schema.Metric> BestGuessMetrics);

/// <summary>
/// One importer candidate.
/// </summary>
public record ImporterOption(string Label, string Hint);
