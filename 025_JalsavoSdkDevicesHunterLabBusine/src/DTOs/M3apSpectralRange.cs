namespace Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;

/// <summary>
/// Spectral range reported over the M3AP channel.
/// </summary>
internal sealed record M3apSpectralRange(int LowNm, int HighNm, int Points, int IntervalNm)
{
    /// <summary>
    /// Wavelengths corresponding to the first <paramref name="count"/> samples.
    /// </summary>
    public IReadOnlyList<double> Wavelengths(int count) =>
        Enumerable.Range(0, count).Select(index => (double)(LowNm + index * IntervalNm)).ToList();
}
