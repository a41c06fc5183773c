namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// Reference XYZ values for the green verification tile, with a tolerance for comparison.
/// </summary>
/// <param name="X">Reference X.</param>
/// <param name="Y">Reference Y.</param>
/// <param name="Z">Reference Z.</param>
/// <param name="Tolerance">Tolerance used for comparison.</param>
internal sealed record GreenTileReference(double X, double Y, double Z, double Tolerance);
