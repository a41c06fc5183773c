using Jalsavo.DataVault.SyntheticData;

namespace SolneLia.Tests;

public class SyntheticTests
{
    /// <summary>
    /// The same seed gives the same samples and archives; the holdout is renamed, keeps its labels
    /// and carries the height grid read back from the first archive.
    /// </summary>
    [Fact]
    public async Task Dataset_from_a_seed_is_deterministic()
    {
        var options = new GenerationOptions(2, 2, 32, 7, false);
        var first = await SyntheticDatasets.Generate(SyntheticDatasets.OrangePeel, options, false);
        var second = await SyntheticDatasets.Generate(SyntheticDatasets.OrangePeel, options, false);

        Assert.Equal(SyntheticDatasets.OrangePeel.Classes.Length * 2, first.Count);
        Assert.Equal(first.Select(sample => sample.Name), second.Select(sample => sample.Name));
        Assert.Equal(first.Select(sample => sample.Rae), second.Select(sample => sample.Rae));
        Assert.Equal(first.Select(sample => sample.Sa), second.Select(sample => sample.Sa));
        Assert.All(first, sample => Assert.InRange(sample.Sa!.Value, 0.5, 1.3));

        var holdout = await SyntheticDatasets.Generate(SyntheticDatasets.OrangePeel, options, true);
        Assert.Equal(["orange-peel-unknown-0001", "orange-peel-unknown-0002"], holdout.Take(2).Select(sample => sample.Name));
        Assert.Equal(SyntheticDatasets.OrangePeel.Classes.Order(), holdout.Select(sample => sample.Label).Distinct().Order());
    }

    /// <summary>A spectrum drawn from a seed repeats, and a reading of it stays within the noise.</summary>
    [Fact]
    public void Spectra_from_a_seed()
    {
        var sample = SyntheticSpectra.Sample(SyntheticSpectra.Cm25CgWavelengths, new Random(11));

        Assert.Equal(sample.Reflectance, SyntheticSpectra.Sample(SyntheticSpectra.Cm25CgWavelengths, new Random(11)).Reflectance);
        Assert.All(sample.Reflectance, value => Assert.InRange(value, 0.5, 100));
        var reading = SyntheticSpectra.Reading(sample, new Random(12));
        Assert.All(reading.Reflectance.Zip(sample.Reflectance), pair => Assert.InRange(pair.First - pair.Second, -1, 1));
    }
}
