using Jalsavo.SolneLia.Business.Colour;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;

/// <summary>
/// The CIE illuminants and colour-matching functions on the grid Colorimetry samples: 360 to 830 nm
/// in 5 nm steps, read from the CIE tables of SolneLia.
/// </summary>
internal static class CieData
{
    public static readonly double[] D50 = Grid(CieTables.Illuminant("D50"));
    public static readonly double[] D65 = Grid(CieTables.Illuminant("D65"));
    public static readonly double[] IlluminantA = Grid(CieTables.Illuminant("A"));
    public static readonly double[] IlluminantC = Grid(CieTables.Illuminant("C"));
    public static readonly double[] XBar2 = Grid(CieTables.ColourMatchingFunctions(2).X);
    public static readonly double[] YBar2 = Grid(CieTables.ColourMatchingFunctions(2).Y);
    public static readonly double[] ZBar2 = Grid(CieTables.ColourMatchingFunctions(2).Z);
    public static readonly double[] XBar10 = Grid(CieTables.ColourMatchingFunctions(10).X);
    public static readonly double[] YBar10 = Grid(CieTables.ColourMatchingFunctions(10).Y);
    public static readonly double[] ZBar10 = Grid(CieTables.ColourMatchingFunctions(10).Z);

    private static double[] Grid(Spd spd) => Enumerable.Range(0, 95).Select(i => spd.At(360 + 5 * i)).ToArray();
}
