using Jalsavo.SolneLia.Business;

namespace SolneLia.Tests;

public class SurfaceTests
{
    /// <summary>
    /// A plane rising 0.5 per pixel in X with a ±1 checker on top: its gradient and developed area
    /// before levelling, and the checker's heights after.
    /// </summary>
    [Fact]
    public void Plane_parameters_and_levelling()
    {
        const int size = 8;
        double[] plane = new double[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                plane[y * size + x] = 0.5 * x + 3;

        Assert.Equal(0.5, SurfaceCalculations.SdqRootMeanSquareGradient(plane, size, size, 1, 1), 9);
        Assert.Equal(Math.Sqrt(1.25) - 1, SurfaceCalculations.SdrDevelopedInterfacialAreaRatio(plane, size, size, 1, 1), 9);

        double[] surface = plane.Select((value, i) => value + ((i / size + i % size) % 2 == 0 ? 1 : -1)).ToArray();
        Assert.True(SurfaceCalculations.LevelSurface(surface, size, size));

        Assert.Equal(1, SurfaceCalculations.SaArithmeticalMeanHeight(surface), 9);
        Assert.Equal(1, SurfaceCalculations.SqRootMeanSquareHeight(surface), 9);
        Assert.Equal(2, SurfaceCalculations.SzMaximumHeight(surface), 9);
        Assert.Equal(0, SurfaceCalculations.SskSkewness(surface), 9);
    }

    /// <summary>
    /// A wave nine points long on a nine-point grid, whose odd width puts a negative frequency in
    /// the last slot: a long-wave filter far below its length leaves it whole.
    /// </summary>
    [Fact]
    public void Long_wave_filter_keeps_a_wave_on_an_odd_grid()
    {
        const int size = 9;
        double[] wave = new double[size * size];
        for (int i = 0; i < wave.Length; i++)
            wave[i] = Math.Cos(2 * Math.PI * (i % size) / size);

        double[] filtered = TopographyCalculations.BandFilterSurface(wave, size, size, 1, null, 0.01)!;

        for (int i = 0; i < wave.Length; i++)
            Assert.Equal(wave[i], filtered[i], 3);
    }

    [Fact]
    public void Level_surface_refuses_a_wrong_size_and_Sa_of_nothing_is_NaN()
    {
        Assert.False(SurfaceCalculations.LevelSurface(new double[5], 2, 2));
        Assert.True(double.IsNaN(SurfaceCalculations.SaArithmeticalMeanHeight([])));
    }
}
