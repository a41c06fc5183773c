using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;
using Jalsavo.SolneLia.Entities;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>Helpers shared by the segmentation step nodes.</summary>
public static class SegmentationMats
{
    /// <summary>Grayscale conversion for 8-bit gray, 24-bit BGR and 32-bit BGRA input.</summary>
    public static Mat ToGray(Mat input)
    {
        var gray = new Mat();
        // Single-channel input is copied so that the caller always owns, and must dispose, a
        // separate Mat.
        if (input.Channels() == 1) { input.CopyTo(gray); return gray; }
        // Any channel count other than 1 or 4 is treated as 3-channel BGR.
        Cv2.CvtColor(input, gray, input.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    /// <summary>Rasterizes polygons into a 255/0 mask of the given size.</summary>
    public static byte[] MaskFromPolygons(IReadOnlyList<IReadOnlyList<PointInt>> polygons, int width, int height)
    {
        using var mask = new Mat(height, width, MatType.CV_8UC1, Scalar.All(0));
        var contours = polygons
            .Select(polygon => polygon.Select(point => new Point(point.X, point.Y)).ToArray())
            .Where(contour => contour.Length >= 3)
            .ToArray();
        if (contours.Length > 0)
        {
            Cv2.FillPoly(mask, contours, Scalar.All(255));
        }

        // Row-major with no row padding, so this assumes the freshly allocated mask is continuous,
        // which new Mat gives.
        var values = new byte[width * height];
        Marshal.Copy(mask.Data, values, 0, values.Length);
        return values;
    }
}
