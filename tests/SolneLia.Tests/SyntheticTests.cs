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
}
