using System.Security.Cryptography;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

/// <summary>
/// Imports a spectrometer readback file as one measurement: a spectrum with its wavelengths, and the spectrometer's own state (serial, software and which quantity
/// was measured where the file states one). The measurement's meta names the instrument and its components carry the spectrum and the wavelengths.
/// </summary>
public sealed class SpectrometerTextImporter : IImporter
{
    readonly string _fileName;

    public SpectrometerTextImporter(string fileName) => _fileName = fileName;

    /// <summary>
    /// Whether the bytes are one of the supported spectrometer readbacks, so the porter discovery can route a file to this importer without knowing its extension.
    /// </summary>
    public static bool IsSpectrometerText(byte[] data) => SpectrometerText.Detect(data) is not null;

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        var reading = SpectrometerText.Read(data, _fileName);

        // Fewer than two wavelengths is treated as no spectrum at all, since a single point cannot
        // describe a curve.
        if (reading.Wavelengths.Count < 2)
            throw new InvalidDataException($"{_fileName}: the spectrum has no values.");

        // The identifier is the first 16 hex digits of the SHA-256 of the file's bytes, so the
        // same file imported twice gets the same identifier and a changed byte gives a new one.
        var measurement = BuildTuple(reading, "spectrometer:" + Convert.ToHexString(SHA256.HashData(data))[..16].ToLowerInvariant());

        return Task.FromResult(new ImportPayload { Results = [new ImportResult { MeasurementIdentifier = measurement.Meta.SourceIdentifier, Successful = true }], Measurements = [measurement] });
    }

    static MeasurementComponentMetaTuple BuildTuple(SpectrometerReading reading, string sourceId)
    {
        var components = new List<MeasurementComponent>();

        void add(string id, object? value)
        {
            // Null and empty strings are skipped, so a setting the file does not state leaves no
            // component rather than an empty one.
            if (value is null || value is "") return;

            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.SingleMeasurement,
                Name = id,
                SourceTimestamp = reading.Timestamp,
                SourceIdentifier = id,
                Data = new SingleMeasurementData { Value = value },
            });
        }

        // Only reflectance and transmittance are stored under the spectrum identifier in percent;
        // every other quantity, and an unknown one, keeps its raw values under the counts
        // identifier, which is what Suggest and Apply later look for.
        var percent = reading.Quantity is SpectrumQuantity.Reflectance or SpectrumQuantity.Transmittance;

        add(percent ? SpectrometerMetricIds.Spectrum : SpectrometerMetricIds.Counts, percent
            ? SpectrometerQuantities.InPercent(reading.Values) : reading.Values.ToList());
        add(SpectrometerMetricIds.Wavelengths, reading.Wavelengths.ToList());
        // Unlabelled spectra are stored as unknown, even when a guess could be made from the values.
        add(SpectrometerMetricIds.Quantity, reading.Quantity is { } q ? SpectrometerQuantities.Label(q) : SpectrometerMetricIds.Unknown);
        add(SpectrometerMetricIds.Software, reading.Software);
        add(SpectrometerMetricIds.Serial, reading.Serial);
        // A three-way flag: stated yes, stated no, or absent, in which case no component is added
        // and Suggest falls back to the values.
        add(SpectrometerMetricIds.Referenced, reading.Referenced is { } referenced ? (referenced ? "Yes" : "No") : null);
        add(SpectrometerMetricIds.IntegrationTime, reading.IntegrationTimeMs);
        add(SpectrometerMetricIds.Averaging, reading.Averaging);
        add(SpectrometerMetricIds.Smoothing, reading.Smoothing);

        // A reading without a name is still named, so the meta and the combined component always
        // carry one.
        var name = reading.Name ?? "spectrum";

        return new MeasurementComponentMetaTuple
        {
            Meta = new()
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = reading.Timestamp,
                Name = name,
                ModuleName = reading.Software,     // The instrument's software names the module the measurement was produced by.
                ModuleIdentifier = reading.Serial, // And its serial identifies the unit.
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.CombinedMeasurement,
                Name = name,
                SourceIdentifier = sourceId,
                SourceTimestamp = reading.Timestamp,
                Components = components,
            },
        };
    }
}
