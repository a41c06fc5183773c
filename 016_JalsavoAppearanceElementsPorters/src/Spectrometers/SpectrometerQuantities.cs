using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

/// <summary>What a spectrometer's values measure.</summary>
public enum SpectrumQuantity { Reflectance, Transmittance, RawCounts, Absorbance, Irradiance }

/// <summary>Labels, suggests and applies what a spectrometer measurement measured.</summary>
public static class SpectrometerQuantities
{
    /// <summary>The words a user sees for it.</summary>
    public static string Label(SpectrumQuantity quantity) => quantity switch
    {
        SpectrumQuantity.Reflectance => "Reflectance",
        SpectrumQuantity.Transmittance => "Transmittance",
        SpectrumQuantity.RawCounts => "Raw counts",
        SpectrumQuantity.Absorbance => "Absorbance",
        _ => "Irradiance",
    };

    /// <summary>The measurements a file left without knowing what they measured.</summary>
    public static IReadOnlyList<MeasurementComponentMetaTuple> Pending(IEnumerable<MeasurementComponentMetaTuple> tuples)
        => [.. tuples.Where(tuple => Value(tuple, SpectrometerMetricIds.Quantity) is string value && value == SpectrometerMetricIds.Unknown)];

    /// <summary>
    /// What a measurement is most likely to measure: what its own file says if that says anything, and guessed from the measurement itself if not.
    /// </summary>
    /// <remarks>
    /// This is a suggestion, and the user can always change it.
    /// </remarks>
    public static SpectrumQuantity Suggest(MeasurementComponentMetaTuple tuple)
    {
        // What the file states wins over any guess from the values.
        if (Value(tuple, SpectrometerMetricIds.Referenced) is string referenced)
        {
            if (referenced == "Yes")
                return SpectrumQuantity.Reflectance;

            if (referenced == "No")
                return SpectrumQuantity.RawCounts;
        }

        // Only a counts component is read, so a measurement already stored as a spectrum in
        // percent falls through to raw counts here.
        var numbers = (Value(tuple, SpectrometerMetricIds.Counts) as IEnumerable<double> ?? []).Order().ToList();

        // A spectrum whose 99th percentile stays below 200 is taken as reflectance; anything beyond that is counts.
        if (numbers.Count > 0 && numbers[(int)Math.Floor((numbers.Count - 1) * 0.99)] < 200)
            return SpectrumQuantity.Reflectance;

        return SpectrumQuantity.RawCounts;
    }

    /// <summary>Sets what a measurement measured, and turns its values into a spectrum in percent where that is what it means.</summary>
    public static void Apply(MeasurementComponentMetaTuple tuple, SpectrumQuantity quantity)
    {
        foreach (var component in tuple.Component.Components ?? [])
        {
            // Renaming the component to the spectrum identifier makes a second Apply with
            // reflectance find no counts component, so the values are converted only once.
            if (component.SourceIdentifier == SpectrometerMetricIds.Counts && quantity is SpectrumQuantity.Reflectance or SpectrumQuantity.Transmittance)
            {
                component.SourceIdentifier = SpectrometerMetricIds.Spectrum;
                component.Name = SpectrometerMetricIds.Spectrum;

                if (component.Data is SingleMeasurementData { Value: IEnumerable<double> values } spectrum)
                    spectrum.Value = InPercent(values);
            }
            else if (component.SourceIdentifier == SpectrometerMetricIds.Quantity)
                component.Data = new SingleMeasurementData { Value = Label(quantity) };
        }
    }

    /// <summary>
    /// The values in percent: a spectrum whose 99th percentile of finite values is at most 1.5 is taken as a fraction and multiplied by 100; any other is returned as it is.
    /// </summary>
    public static List<double> InPercent(IEnumerable<double> values)
    {
        var all = values.ToList();
        // Non-finite values are left out of the percentile test but kept in the result, so NaN and
        // infinities survive as they were.
        var numbers = all.Where(double.IsFinite).Order().ToList();

        // An empty or all-non-finite spectrum is never taken as a fraction and comes back
        // unchanged.
        var fraction = numbers.Count > 0 && numbers[(int)Math.Floor((numbers.Count - 1) * 0.99)] <= 1.5;

        return fraction ? all.Select(value => value * 100).ToList() : all;
    }

    /// <summary>
    /// Takes the first component with the identifier; null when there is none or its data is not a
    /// single value.
    /// </summary>
    static object? Value(MeasurementComponentMetaTuple tuple, string id)
        => (tuple.Component.Components?.FirstOrDefault(component => component.SourceIdentifier == id)?.Data as SingleMeasurementData)?.Value;
}
