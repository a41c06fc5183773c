using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>Finite per-band mean, standard deviation, minimum and maximum reflectances of one spatial spectral region.</summary>
public sealed record SpectralRoiStatistics(int Spots, int Pixels, double[] Mean, double[] Deviation, double[] Minimum, double[] Maximum, (byte Red, byte Green, byte Blue) Rgb);
