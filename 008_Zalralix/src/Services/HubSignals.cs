namespace Zalralix.Services;

/// <summary>
/// A frame the Elements Hub streams to view a measuring device with. The content type is the one the
/// frame was sent with, or <c>null</c> when none was sent.
/// </summary>
public sealed record ElementsHubLiveFrame(byte[] Image, string? MimeType, DateTimeOffset Timestamp);

/// <summary>
/// One reading from a device's live readout - the channels it takes at a given moment.
/// </summary>
/// <param name="Note">A note when the device had nothing to take, else <see langword="null"/>.</param>
public sealed record ElementsHubLiveReadout(DateTimeOffset Time, IReadOnlyList<ElementsHubLiveReadoutValue> Values, string? Note);

/// <summary>One channel in a <see cref="ElementsHubLiveReadout"/> - a value, or a warning about how it was taken.</summary>
public sealed record ElementsHubLiveReadoutValue(string Key, string? Label, double? Value, string? Unit, int Decimals, bool Warning);
