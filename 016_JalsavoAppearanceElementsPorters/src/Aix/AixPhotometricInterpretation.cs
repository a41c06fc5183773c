namespace Jalsavo.AppearanceElements.Porters.Devices.Aix;

/// <summary>
/// One PHI record: a matrix mapping the file's channels onto spectrum bands.
/// <see cref="Matrix"/> is band-major, bands × <see cref="Channels"/>.
/// </summary>
public sealed record AixPhotometricInterpretation(int Index, string ShortDescriptor, string LongDescriptor, int Channels, double[] Matrix);
