/*
 * Turns a finished harvest into an RAE file for one device serial. ConvertAsync reads the
 * measurement's stored JSON bundle and held files, then passes them to ToRaeAsync, which builds a
 * measurement component and exports it with fixed options. WriteAsync stages the bytes beside the
 * target, checks their length, moves them into place, marks the store and reports the path.
 * ExportAsync runs conversion, then writing.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Export;

using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;

internal sealed class HarvestRaeExporter
{
    private readonly HarvestStore store;
    private readonly string serial;
    private readonly Action<string> raeWritten;

    private const string TempExtension = ".tmp";

    // The compressed stream, with the measurement's files included.
    private static readonly RaeBinaryExportOptions Options = new()
    {
        Language = "en-US",
        IncludeFiles = true,
        CompressionLevel = ExportCompressionLevel.SmallestSize,
    };

    public HarvestRaeExporter(HarvestStore store, string serial, Action<string> raeWritten)
    {
        this.store = store;
        this.serial = serial;
        this.raeWritten = raeWritten;
    }

    public async Task ExportAsync(HarvestCompletion completion)
    {
        var bytes = await ConvertAsync(completion);
        await WriteAsync(completion, bytes);
    }

    public async Task<byte[]> ConvertAsync(HarvestCompletion completion)
    {
        var measId = completion.Manifest.MeasId;
        // A missing bundle leaves no rows to convert, so this fails here instead of producing an
        // empty export.
        var bundle = store.ReadBundleJson(serial, measId)
            ?? throw new InvalidOperationException($"The rows of {measId} are missing from the store.");
        var files = await store.ReadHeldFilesAsync(serial, completion, CancellationToken.None);

        return (await ToRaeAsync(completion, bundle, files)).Bytes;
    }

    public async Task WriteAsync(HarvestCompletion completion, byte[] data)
    {
        var measId = completion.Manifest.MeasId;
        var directory = store.RaeDirectory(serial);
        Directory.CreateDirectory(directory);

        // Stage, verify, then move.
        var target = Path.Combine(directory, measId + ".rae");
        // Writing under the .tmp name first keeps a partly written file off the target path, and
        // the move then replaces any earlier export of the same measurement.
        var temp = target + TempExtension;
        await File.WriteAllBytesAsync(temp, data);

        if (new FileInfo(temp).Length != data.Length)
        {
            throw new IOException($"Staged file {temp} is incomplete.");
        }

        File.Move(temp, target, overwrite: true);
        // The store is marked only after the move, so a failed write or move leaves the
        // measurement unmarked.
        await store.MarkExportedAsync(serial, measId, completion.Level, CancellationToken.None);
        raeWritten(target);
    }

    /// <summary>
    /// The conversion alone, returning the measurement's source
    /// identifier alongside the exported bytes.
    /// </summary>
    public static async Task<(string Reference, byte[] Bytes)> ToRaeAsync(
        HarvestCompletion completion,
        string bundle,
        IReadOnlyDictionary<string, byte[]> files)
    {
        var measurement = HarvestedMeasurementConverter.ToComponent(completion, bundle, files);
        // The exporter takes a list of tuples; this one carries the single measurement, with its
        // meta keyed by the same source identifier.
        var tuple = new MeasurementComponentMetaTuple
        {
            Meta = new() { SourceIdentifier = measurement.SourceIdentifier },
            Component = measurement,
        };

        var (results, bytes) = await new RaeFileExporter()
            .ExportMeasurementsToByteArray([tuple], Options);

        // One unsuccessful result fails the whole export, and its exception, if any, is kept as
        // the inner exception.
        var failure = results.FirstOrDefault(result => !result.Successful);

        if (failure is not null)
        {
            throw new InvalidOperationException(
                $"RAE export of {completion.Manifest.MeasId} failed: {failure.Exception?.Message ?? "no detail"}",
                failure.Exception);
        }

        return (measurement.SourceIdentifier, bytes);
    }
}
