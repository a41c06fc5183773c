using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalralix.Services;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Porter.Business;
using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Exports Zalralix measurements as an RAA archive of binary RaeFiles. A measurement still stored in the database
/// is exported as stored; a measurement held only as a database row is reconstructed into a measurement + meta
/// pair from its stored name, comment, index, timestamp and metrics.
/// </summary>
public sealed class RaaExportService : IRaaExportService
{
    /// <summary>Sets the meta's project, batch and customer from the row, and names the row's other category
    /// products by their category's name, taken from <paramref name="categoryNames"/>.</summary>
    public static void WithCategoryNames(MeasurementMeta meta, CompactMeasurement row, IReadOnlyDictionary<string, string>? categoryNames = null)
    {
        // An empty string counts as unset, so it never replaces a value the meta already holds.
        static string? Value(CompactMeasurement source, string field) =>
            source.GetMetaFor(field) is string text && text.Length > 0 ? text : null;

        // A value the row holds wins over the meta's own.
        meta.Project = Value(row, "Meta_Project") ?? meta.Project;
        meta.Batch = Value(row, "Meta_Batch") ?? meta.Batch;
        meta.Customer = Value(row, "Meta_Customer") ?? meta.Customer;
        // Every other category travels by name: the category's name as passed, with the product the row holds.
        var definitions = categoryNames ?? new Dictionary<string, string>();
        var categories = definitions
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value) && Value(row, entry.Key) is not null)
            .ToDictionary(entry => entry.Value, entry => Value(row, entry.Key)!, StringComparer.OrdinalIgnoreCase);
        // Left untouched when no category applies, so an existing CategoryNames is not cleared.
        if (categories.Count > 0)
            meta.CategoryNames = categories;
    }

    private readonly IDbProvider db;

    public RaaExportService(IDbProvider db)
    {
        this.db = db;
    }

    public bool IsAvailable => true;

    public async Task<RaaExportResult> Export(IReadOnlyList<CompactMeasurement> measurements, string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        await db.WaitForInitialization();
        var vaultId = db.VaultId ?? throw new InvalidOperationException("Database not initialized");

        // The vault's category definitions, read once, give each category other than project, batch and customer
        // the name it travels under.
        var vaultCategories = await db.CategoryDb.GetCategories(vaultId);
        // Project, batch and customer are excluded because WithCategoryNames writes them to their
        // own meta fields.
        var categoryNames = vaultCategories
            .Where(category => category.Identifier is not (null or "project" or "batch" or "customer"))
            .ToDictionary(CategoryFields.MetaFieldKey, category => category.Identifier switch
            {
                "material" => "Material",
                "ai_dataset" => "AI Set",
                _ => category.Name
            });

        var recoveryRoot = Path.Combine(Path.GetTempPath(), "Zalralix", "raa-export-recovery");
        var failed = new List<string>();
        var failedMessages = new List<UserMessage>();
        var exported = 0;
        await using var writer = await RaaArchiveWriter.Create(path, recoveryRoot, cancellationToken);
        try
        {
            for (var index = 0; index < measurements.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var measurement = measurements[index];
                var name = measurement.GetMetaFor("Meta_Name") as string;
                // The label is only for logs and user messages; it falls back to the identifier,
                // then "?".
                var label = string.IsNullOrEmpty(name) ? measurement.Identifier ?? "?" : name;
                try
                {
                    var (component, meta) = await Stored(vaultId, measurement);
                    WithCategoryNames(meta, measurement, categoryNames);
                    var (results, exportedBytes) = await new RaeFileExporter().ExportMeasurementsToByteArray(
                        new[] { new MeasurementComponentMetaTuple { Component = component, Meta = meta } }, Options);
                    // The exporter reports failure through results rather than throwing, so the
                    // first failure is rethrown to land in the per-measurement catch.
                    var failure = results.FirstOrDefault(result => !result.Successful);
                    if (failure is not null)
                        throw failure.Exception ?? new UserMessageException("The measurement could not be converted.");

                    await writer.AddMeasurement(EntryName(meta.SourceIdentifier ?? component.SourceIdentifier ?? measurement.Identifier), exportedBytes, cancellationToken);
                    exported++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    RLog.Warning(ex, "RAA export: measurement {Id} ({Name}) not written", measurement.Identifier ?? "?", label);
                    failed.Add(label + ": " + ex.Message);
                    failedMessages.Add(new UserMessage("{0}: {1}", label, UserMessage.Of(ex)));
                }
                // Progress advances for failed measurements too, so it always reaches 1.0 at the
                // end of the loop.
                progress?.Report(((double)(index + 1)) / measurements.Count);
            }
        }
        catch (OperationCanceledException)
        {
            // The writer is disposed before its recovery directory is deleted so no file there is
            // still open.
            await writer.DisposeAsync();
            try
            {
                // A leftover recovery directory is only temporary-folder clutter, so an IO failure
                // deleting it does not hide the cancellation.
                Directory.Delete(writer.RecoveryDirectory, true);
            }
            catch (IOException)
            {
            }

            throw;
        }

        // No archive is committed when nothing was written; the first failure's message is shown
        // in preference to a generic one.
        if (exported == 0)
            throw failedMessages.Count > 0 ? new UserMessageException(failedMessages[0], null) : new UserMessageException("There are no measurements to export.");

        // Commit runs only after every measurement has been tried, so a partial run still yields
        // an archive of those that succeeded.
        await writer.Commit();
        RLog.Info("RAA export: {Count} measurement(s) written to {Path}, {Failed} failed.", exported, path, failed.Count);
        return new RaaExportResult(exported, failed) { FailedMessages = failedMessages };
    }

    /// <summary>The measurement and meta as stored; what is missing is made from the measurement's table row.</summary>
    private async Task<(MeasurementComponent component, MeasurementMeta meta)> Stored(string vaultId, CompactMeasurement measurement)
    {
        MeasurementComponent? component = null;
        try
        {
            // A missing measurement or meta is not an error here; each falls back to the table row
            // below.
            component = await db.MeasurementsDb.GetMeasurement(vaultId, measurement.Identifier!, true);
        }
        catch (EntryNotFoundException)
        {
        }
        MeasurementMeta? meta = null;
        try
        {
            meta = await db.MeasurementsDb.GetMeasurementMeta(vaultId, measurement.Identifier!);
        }
        catch (EntryNotFoundException)
        {
        }
        if (component is not null && meta is not null)
            return (component, meta);

        CompactMeasurement? stored = null;
        // The row can only be looked up through its bundle, so a measurement without a bundle
        // identifier cannot be rebuilt.
        if (measurement.MeasurementBundleId is { } bundleIdentifier)
            stored = await db.MeasurementsDb.GetCompactMeasurement(vaultId, bundleIdentifier, measurement.Identifier!);
        if (stored is null)
            throw new InvalidOperationException("The measurement is no longer stored.");

        var row = stored;
        if (component is null)
            return FromRow(row);

        RLog.Warning("RAA export: measurement {Id} has no meta record; it is exported with its files and a meta record made from its table row.", measurement.Identifier);
        // The meta's source identifier follows the real measurement when it has one, so files and
        // meta stay paired.
        return (component, MetaFromRow(row, component.SourceIdentifier ?? RowSourceIdentifier(row)));
    }

    /// <summary>The measurement a measurement row stands for, when its files are gone but the row remains: every
    /// set metric becomes a single-value component. The identifier prefix keeps the source identifier clear of
    /// real ones.</summary>
    internal static (MeasurementComponent component, MeasurementMeta meta) FromRow(CompactMeasurement row)
    {
        var sourceIdentifier = RowSourceIdentifier(row);
        // Only set values export, without hidden provenance fields and category id fields.
        var metrics = row.Data.Where(data => data.Value is not null && !ProvenanceFields.IsHiddenField(data.MetricId) && !CategoryFields.IsIdField(data.MetricId));
        var component = new MeasurementComponent
        {
            Type = MeasurementTypes.Component,
            Name = sourceIdentifier,
            SourceIdentifier = sourceIdentifier,
            Components = metrics.Select<CompactData, MeasurementComponent>(data => new MeasurementComponent
            {
                Type = MeasurementTypes.SingleGRCImport,
                Name = data.MetricId,
                SourceIdentifier = data.MetricId,
                Data = new SingleMeasurementData { Value = data.Value }
            }).ToList()
        };
        return (component, MetaFromRow(row, sourceIdentifier));
    }

    /// <summary>
    /// Example: a row with identifier "42" gets "zalralix-row-42".
    /// </summary>
    private static string RowSourceIdentifier(CompactMeasurement row) => "zalralix-row-" + row.Identifier;

    /// <summary>The meta of a measurement that exists only as a database row: the stored name, comment, index and
    /// timestamp.</summary>
    internal static MeasurementMeta MetaFromRow(CompactMeasurement row, string sourceIdentifier) => new()
    {
        MeasurementIdentifier = row.Identifier,
        SourceIdentifier = sourceIdentifier,
        Name = row.GetMetaFor("Meta_Name") as string,
        Comments = row.GetMetaFor("Meta_Comments") as string,
        Index = row.GetMetaFor("Meta_Index") is int index ? index : null,
        Timestamp = row.GetMetaFor("Meta_Timestamp") switch
        {
            DateTimeOffset value => value,
            DateTime value => new DateTimeOffset(value),
            _ => null
        }
    };

    /// <summary>An entry name safe for both the archive and the host directory: the source identifier with path
    /// separators and other invalid characters replaced.</summary>
    private static string EntryName(string sourceIdentifier) => new string(sourceIdentifier
        .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character)
        .ToArray()) + ".rae";

    // English, with the measurement's files included.
    private static readonly RaeBinaryExportOptions Options = new()
    {
        Language = "en",
        IncludeFiles = true,
        CompressionLevel = ExportCompressionLevel.Balanced
    };
}
