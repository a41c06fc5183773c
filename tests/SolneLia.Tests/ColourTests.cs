using System.Globalization;
using Jalsavo.DataVault.SyntheticData;
using Jalsavo.SolneLia.Business.Colour;

namespace SolneLia.Tests;

public class ColourTests
{
    /// <summary>
    /// The published white points, each the illuminant summed against the observer's tables at
    /// 5 nm; the colorimetry sums every whole nanometre between the rows, hence the tolerance.
    /// </summary>
    [Theory]
    [InlineData("D65", 2, 95.047, 108.883)]
    [InlineData("D65", 10, 94.811, 107.304)]
    public void White_point_of_the_full_range_matches_the_CIE_value(string illuminant, int observer, double xn, double zn)
    {
        double[] grid = Enumerable.Range(0, 95).Select(i => 360 + i * 5.0).ToArray();
        var colorimetry = SpectralColorimetry.For(grid, new ColourConditions(illuminant, observer))!;

        Assert.Equal(100, colorimetry.White.Y, 6);
        Assert.Equal(xn, colorimetry.White.X, 0.15);
        Assert.Equal(zn, colorimetry.White.Z, 0.15);
    }

    /// <summary>
    /// A reflectance ramp on the tables' own 5 nm grid, summed by hand from the D65 and 2° rows,
    /// and its L*a*b* from that XYZ.
    /// </summary>
    [Fact]
    public void Ramp_spectrum_gives_the_hand_summed_XYZ_and_Lab()
    {
        Dictionary<double, double[]> cmf = Table("CIE_xyz_1931_2deg.csv");
        Dictionary<double, double[]> d65 = Table("CIE_std_illum_D65.csv");
        double[] grid = cmf.Keys.Order().ToArray();
        double[] ramp = grid.Select(wl => (wl - 360) / 470).ToArray();
        double x = 0, y = 0, z = 0, k = 0;
        for (int i = 0; i < grid.Length; i++)
        {
            double s = d65[grid[i]][0];
            x += ramp[i] * s * cmf[grid[i]][0];
            y += ramp[i] * s * cmf[grid[i]][1];
            z += ramp[i] * s * cmf[grid[i]][2];
            k += s * cmf[grid[i]][1];
        }
        (x, y, z) = (100 * x / k, 100 * y / k, 100 * z / k);

        var colorimetry = SpectralColorimetry.For(grid, new ColourConditions("D65", 2))!;
        var xyz = colorimetry.Xyz(ramp);
        var lab = colorimetry.Lab(ramp);

        Assert.Equal(x, xyz.X, 0.05);
        Assert.Equal(y, xyz.Y, 0.05);
        Assert.Equal(z, xyz.Z, 0.05);
        var expected = CieLab.FromXyz(x, y, z, 95.047, 100, 108.883);
        Assert.Equal(expected.L, lab.L, 0.05);
        Assert.Equal(expected.A, lab.A, 0.1);
        Assert.Equal(expected.B, lab.B, 0.1);
    }

    /// <summary>A flat 20 % grey on the CM-25cG grid: L* = 116 · 0.2^(1/3) − 16, neutral, under every illuminant.</summary>
    [Theory]
    [InlineData("D65/10")]
    [InlineData("FL11/10")]
    public void Grey_is_neutral_with_the_cube_root_lightness(string conditions)
    {
        Assert.True(ColourConditions.TryParse(conditions, out ColourConditions parsed));
        var lab = SpectralColorimetry.For(SyntheticSpectra.Cm25CgWavelengths, parsed)!.Lab(Enumerable.Repeat(0.2, 31).ToArray());

        Assert.Equal(116 * Math.Cbrt(0.2) - 16, lab.L, 6);
        Assert.Equal(0, lab.A, 6);
        Assert.Equal(0, lab.B, 6);
    }

    /// <summary>Sharma, Wu and Dalal's first CIEDE2000 test pair, and the Hunter white.</summary>
    [Fact]
    public void Colour_differences_and_Hunter_Lab()
    {
        Assert.Equal(2.0425, ColourDifference.DeltaE2000(new CieLab(50, 2.6772, -79.7751), new CieLab(50, 0, -82.7485)), 4);
        Assert.Equal(5, ColourDifference.DeltaE76(new CieLab(50, 0, 0), new CieLab(53, 4, 0)), 9);
        Assert.Equal(new HunterLab(100, 0, 0), HunterLab.FromXyz(95.047, 100, 108.883, 95.047, 100, 108.883));
    }

    /// <summary>An unknown illuminant gives no colorimetry, and a CIE name cannot be registered over.</summary>
    [Fact]
    public void Unknown_illuminant_and_CIE_names()
    {
        Assert.Null(SpectralColorimetry.For(SyntheticSpectra.Cm25CgWavelengths, new ColourConditions("Nowhere", 10)));
        Assert.Throws<ArgumentException>(() => CieTables.Register(new Spd("D65", [400, 700], [1, 1])));
    }

    private static Dictionary<double, double[]> Table(string file)
    {
        var assembly = typeof(CieTables).Assembly;
        using var reader = new StreamReader(assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + file)))!);
        return reader.ReadToEnd().Split('\n').Skip(1).Where(line => line.Length > 0)
            .Select(line => line.Split(',').Select(cell => double.Parse(cell, CultureInfo.InvariantCulture)).ToArray())
            .ToDictionary(row => row[0], row => row[1..]);
    }
}
