using System;
using System.Collections.Generic;
using System.Linq;
using Zalralix.ImageLab;
using Jalsavo.SolneLia.Entities;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Helpers for statistics steps that take their values from a mask region.</summary>
public static class StepRegions
{
    /// <summary>Samples set in the region (255), in row-major order.</summary>
    public static float[] Select(float[] values, MaskRegion region)
    {
        // Without a region every sample is kept, and the same array is returned rather than a
        // copy.
        if (region is null)
        {
            return values;
        }

        var selected = new List<float>(values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            // Any mask value above 127 counts as set. Values must be the same length and layout as
            // region.Values.
            if (region.Values[i] > 127)
            {
                selected.Add(values[i]);
            }
        }

        return selected.ToArray();
    }

    /// <summary>
    /// Crops the grid to the region's bounding box, keeping it rectangular. Returns the grid
    /// unchanged when there is no usable region.
    /// </summary>
    public static (float[] Values, int Width, int Height) Crop(float[] values, int width, int height, MaskRegion region)
    {
        // A region that covers the full grid size is treated as no crop, which skips the copy.
        if (region is null || region.IsEmpty || (region.Width == width && region.Height == height))
        {
            return (values, width, height);
        }

        var cropped = new float[region.Width * region.Height];
        for (var y = 0; y < region.Height; y++)
        {
            // This assumes the region's bounding box lies inside the grid. Each row copies
            // region.Width samples starting at that row's left edge.
            Array.Copy(values, (region.Top + y) * width + region.Left, cropped, y * region.Width, region.Width);
        }

        return (cropped, region.Width, region.Height);
    }

    /// <summary>Whether an outline's centroid lies inside the region (always true without region).</summary>
    public static bool Contains(MaskRegion region, IReadOnlyList<PointInt> outline)
    {
        // An empty outline has no centroid, so it is kept rather than dropped.
        if (region is null || outline.Count == 0)
        {
            return true;
        }

        double cx = 0, cy = 0;
        foreach (var p in outline)
        {
            cx += p.X;
            cy += p.Y;
        }

        // The centroid is the rounded mean of the vertices, not the area centroid. For (0,0),
        // (4,0), (4,2) it is (3, 1).
        var x = (int)Math.Round(cx / outline.Count);
        var y = (int)Math.Round(cy / outline.Count);
        // These bounds checks keep a centroid outside the image from indexing past the mask.
        return x >= 0 && y >= 0 && x < region.ImageWidth && y * region.ImageWidth + x < region.Values.Length && region.Contains(x, y);
    }
}
