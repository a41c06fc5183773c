using Jalsavo.Sdk.Porter;
using Jalsavo.AppearanceElements.Porters.Devices.Aix;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.AppearanceElements.Porters.Devices.Idtx;
using Jalsavo.AppearanceElements.Porters.Devices.Optimap;
using Jalsavo.AppearanceElements.Porters.Devices.QuickReport;
using Jalsavo.AppearanceElements.Porters.Devices.Res;
using Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;
using Jalsavo.AppearanceElements.Porters.Devices.Tams;
using Jalsavo.AppearanceElements.Porters.Devices.X3p;

namespace Jalsavo.AppearanceElements.Porters.Devices;

/// <summary>
/// One recognised device-data import: the format tag and its importer. A file that is no
/// device data yields no DeviceImport at all (so an ordinary IDMF/CFX file falls through to
/// the universal CxfImporter).
/// </summary>
public sealed record DeviceImport(string Format, IImporter Importer);

/// <summary>
/// Content based detection for the device dialects this plugin owns (RES, X3P, ...). The
/// extension is the first filter, the content the second, so a file only counts when both
/// agree. Detect returns null for any file that is not a device dialect at all, which is what
/// lets the universal CxfImporter keep owning IDMF/CFX import.
/// </summary>
public static class DeviceImporters
{
    /// <summary>The dialect extensions this registers.</summary>
    public static readonly string[] Extensions = [".res", ".qrj", ".x3p", ".hdr", ".aix"];

    /// <summary>The dataset entry extensions (Specim XML manifests).</summary>
    public static readonly string[] DatasetEntryExtensions = [".xml"];

    /// <summary>
    /// Resolves the importer for a (filename, contents) pair, or null when it is not a recognised
    /// device dialect. resolveSibling lets a dialect read the companion files that travel with it.
    /// </summary>
    public static DeviceImport? Detect(string fileName, byte[] data,
        Func<string, byte[]?>? resolveSibling = null) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".res" when ResFileReader.LooksLikeResFile(data) =>
                new DeviceImport("RES", new ResFileImporter(fileName)),
            ".qrj" when QuickReportJobImporter.IsQuickReportJob(data) =>
                new DeviceImport("Quick Report job", new QuickReportJobImporter()),
            ".x3p" when X3pReader.LooksLikeX3p(data) =>
                new DeviceImport("X3P", new X3pImporter(fileName)),
            ".xml" when SpecimDataset.LooksLikeManifest(data) =>
                new DeviceImport("Specim dataset", new HyperspectralImporter(fileName, resolveSibling)),
            ".aix" when AixFile.LooksLikeAix(data) =>
                new DeviceImport("AIX multispectral", new AixImporter(fileName)),
            ".hdr" when EnviHeader.LooksLikeEnviHeader(data) =>
                new DeviceImport("ENVI hyperspectral", new HyperspectralImporter(fileName, resolveSibling)),
            ".csv" or ".txt" when IdtxLabCsvImporter.IsIdtxLabExport(data) =>
                // RGB frames travel as companion files in Images\ alongside the CSV.
                new DeviceImport("IDTX", new IdtxLabCsvImporter(resolveSibling is null ? null : name =>
                    resolveSibling(Path.Combine("Images", name)))),
            ".csv" or ".txt" when OptimapResultsCsvImporter.IsOptimapResultsCsv(data) =>
                new DeviceImport("Optimap", new OptimapResultsCsvImporter()),
            ".csv" or ".txt" when TamsInstrumentCsvImporter.IsTamsInstrumentCsv(data) =>
                new DeviceImport("TAMS", new TamsInstrumentCsvImporter()),
            ".csv" or ".txt" when QuickReportCsvImporter.IsQuickReportCsv(data) =>
                new DeviceImport("Quick Report", new QuickReportCsvImporter()),
            ".csv" or ".txt" when SpectrometerTextImporter.IsSpectrometerText(data) =>
                new DeviceImport(SpectrometerText.Detect(data)!, new SpectrometerTextImporter(fileName)),
            // Anything else falls through to CxfImporter.
            _ => null
        };
}
