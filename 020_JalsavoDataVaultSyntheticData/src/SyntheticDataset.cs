namespace Jalsavo.DataVault.SyntheticData;

/// <summary>What a dataset's samples are made from.</summary>
public enum SyntheticSource
{
    /// <summary>A height map, shaded into the surface image, like a 3D texture instrument.</summary>
    Heightmap,

    /// <summary>A camera image only.</summary>
    Image,

    /// <summary>The height-map datasets simulate the texture instrument, so this is the same source.</summary>
    AbsSimulation = Heightmap
}

/// <summary>
/// One generated dataset: its name, source, classes, and the generator that makes one sample of a
/// class at a size, returning the surface image and, for height maps, the grid.
/// </summary>
public sealed record SyntheticDataset(
    string Name,
    SyntheticSource Source,
    string[] Classes,
    Func<string, int, Random, (byte[] SurfaceImage, HeightGrid? Texture)> Generate);
