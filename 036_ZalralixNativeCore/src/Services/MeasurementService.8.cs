using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;
using Zalralix.Services.Porters;

namespace Zalralix.NativeCore.Services;

public partial class MeasurementService : IMeasurementService
{
    /// <summary>
    /// Brings a file into the catalogue through the importer the caller names. An archive, CXF or
    /// CSV file is read as a stream; a device or porter file is read as its bytes, together with a
    /// reader for the files beside it. With no importer named the file is read as an archive.
    /// </summary>
    public async Task<string> Import(string entry, string importerId, string name, string existingBundleId,
        CancellationToken cancellationToken, Action<double>? progressCallback)
    {
        RLog.Info("Import of {Path} with {Importer}", entry, importerId ?? "the automatic choice");

        // A null importer falls through to the archive case, so a missing choice reads the file as
        // an archive; the using block closes the stream when the import finishes or throws.
        switch (importerId)
        {
            case null:
            case "archive":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportRaaArchive(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            case "cxf":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportCxf(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            case "csv":
                await using (var file = File.OpenRead(entry))
                {
                    var importedBundleId = await ImportCsv(name, file, existingBundleId, cancellationToken, progressCallback);
                    return importedBundleId;
                }
            default:
            {
                // The whole file is read into memory here, before the prefix is checked, so an
                // unknown importer id still costs a full read before the ArgumentException.
                var data = await File.ReadAllBytesAsync(entry, cancellationToken);
                var sibling = SiblingReaderFor(entry);

                // The prefix check is ordinal and case-sensitive: "Device:x" does not match and
                // ends in the unknown-importer exception.
                if (importerId.StartsWith("device:", StringComparison.Ordinal))
                {
                    var format = importerId["device:".Length..];
                    var import = DeviceImporters.Detect(name, data, sibling);
                    // Detection runs on the content, and its format must equal the one named after
                    // the prefix; a file that detects as another format is refused rather than
                    // imported with that other reader.
                    if (import is null || import.Format != format)
                        throw new NotSupportedException($"{name} is not a {format} file.");

                    return await ImportDevicePayload(name, import, data, existingBundleId, cancellationToken, progressCallback);
                }

                if (importerId.StartsWith("porter:", StringComparison.Ordinal))
                {
                    var key = importerId["porter:".Length..];
                    // Only porters loaded at this moment are searched, so a key picked earlier
                    // fails if its porter has since been unloaded.
                    var loaded = await LoadedPorters();
                    var candidate = PorterImport.Detect(loaded, name, data, sibling)
                        .FirstOrDefault(c => c.Key == key)
                        ?? throw new NotSupportedException($"The porter chosen for {name} is no longer loaded.");

                    var import = new DeviceImport($"Porter {candidate.Label}", PorterImport.Importer(candidate, name, sibling, cancellationToken));
                    // The extra label names the porter in the imported record, so porter imports
                    // stay distinguishable from built-in device imports.
                    return await ImportDevicePayload(name, import, data, existingBundleId, cancellationToken, progressCallback,
                        candidate.Porter.Title + " (porter)");
                }

                throw new ArgumentException($"Unknown importer {importerId}.", nameof(importerId));
            }
        }
    }

    /// <summary>
    /// Passes the tuples on one at a time, numbering each as it goes, the first with
    /// <paramref name="nextIndex"/>.
    /// </summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> EnumerateMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, int nextIndex)
    {
        await foreach (var tuple in metaTuples)
        {
            // The index is written into the tuple's Meta as it passes through, so numbering
            // follows enumeration order; starting at 5, three tuples get 5, 6 and 7.
            tuple.Meta.Index = nextIndex++;
            yield return tuple;
        }
    }
}
