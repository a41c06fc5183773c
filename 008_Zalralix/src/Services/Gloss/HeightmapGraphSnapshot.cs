using System.Collections.Generic;

namespace Zalralix.Services.Gloss
{
    /// <summary>A rendered metric tile: the heightmap PNG plus its profile line.</summary>
    public sealed record HeightmapGraphSnapshot(
        byte[] ImagePng,
        int ImagePixelWidth,
        int ImagePixelHeight,
        IReadOnlyList<GraphCoord> ProfileLine,
        double ProfileYAxisMax);
}
