namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// The numbers a device shows beside its live image, taken at <see cref="Time"/>.
/// </summary>
public record LiveReadout(DateTimeOffset Time, IReadOnlyList<LiveReadoutValue> Values, string? Note = null);

/// <summary>
/// One labelled number of a live readout. Saturated marks a value read from a clipped image.
/// </summary>
public record LiveReadoutValue
{
    public LiveReadoutValue(string key, string label, double value, string? unit = null, int? decimals = null, bool saturated = false)
    {
        Key = key;
        Label = label;
        Value = value;
        Unit = unit;
        Decimals = decimals;
        Saturated = saturated;
    }

    public string Key { get; init; }
    public string Label { get; init; }
    public double Value { get; init; }
    public string? Unit { get; init; }
    public int? Decimals { get; init; }
    public bool Saturated { get; init; }
}
