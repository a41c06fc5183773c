/*
 * Finds height peaks in a surface height grid and measures them. The grid is smoothed, and pixels
 * that are both 5×5 local maxima and above a prominence threshold become seed markers. A watershed
 * on the inverted heights grows each seed into a region and marks dividing lines with -1. The
 * markers, the peak mask and a Laplacian then give count, density, curvature, area, height,
 * boundary polygons and peak pixels in a Result. Unusable input, flat surfaces or finding no seeds
 * yield null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using Jalsavo.SolneLia.Entities;

namespace Jalsavo.SolneLia.Imaging.Business
{
    public static class PeakSegmentation
    {
        /// <summary>
        /// Caps both the stored peak pixels and the returned boundary polygons.
        /// </summary>
        private const int MaxBoundaryPolygons = 1500;

        public static Result? SegmentPeaks(
            float[] heightValues,
            int columns,
            int rows,
            double pixelSizeXMm,
            double pixelSizeYMm,
            int smoothingKernel = 5,
            double minProminence = 0.1)
        {
            // Grids smaller than 16×16, too-short arrays or non-positive pixel sizes give null;
            // values past columns*rows are ignored.
            if (columns < 16 || rows < 16 || heightValues.Length < columns * rows || pixelSizeXMm <= 0 || pixelSizeYMm <= 0)
                return null;

            using Mat heightMat = ImagingMats.FromFloatGrid(heightValues.AsSpan(0, columns * rows), columns, rows);
            // Forces an odd size of at least 3: 1 becomes 3, 4 becomes 5 and 6 becomes 7.
            int kernelSize = Math.Max(3, smoothingKernel) | 1;
            Cv2.GaussianBlur(heightMat, heightMat, new Size(kernelSize, kernelSize), 0, 0, BorderTypes.Reflect101);

            Cv2.MinMaxLoc(heightMat, out double minHeight, out double maxHeight);
            double mean = Cv2.Mean(heightMat).Val0;
            double range = maxHeight - minHeight;
            // A flat surface has no peaks to find, so it yields null.
            if (range <= 0)
                return null;

            // With mean 2, max 10 and minProminence 0.1, pixels must exceed 2.8.
            double prominenceThreshold = mean + minProminence * (maxHeight - mean);
            using Mat dilated = new();
            Cv2.Dilate(heightMat, dilated, Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)));
            using Mat localMax = new();
            // GE lets every pixel of a flat-topped plateau count as a maximum.
            Cv2.Compare(heightMat, dilated, localMax, CmpTypes.GE);
            using Mat prominent = new();
            Cv2.Threshold(heightMat, prominent, prominenceThreshold, 255, ThresholdTypes.Binary);
            // Threshold keeps the float type, so it is converted to 8-bit to match localMax for
            // the AND.
            prominent.ConvertTo(prominent, MatType.CV_8UC1);

            using Mat peakMask = new();
            Cv2.BitwiseAnd(localMax, prominent, peakMask);
            using Mat markers = new();
            // Labels include the background as 0, hence the subtraction.
            int totalMarkers = Cv2.ConnectedComponents(peakMask, markers) - 1;
            if (totalMarkers <= 0)
                return null;

            using Mat normalized = new();
            Cv2.Normalize(heightMat, normalized, 0, 255, NormTypes.MinMax);
            normalized.ConvertTo(normalized, MatType.CV_8UC1);
            // Inverting turns peaks into basins so that the watershed floods outward from each
            // seed.
            Cv2.BitwiseNot(normalized, normalized);
            using Mat watershedInput = new();
            // Watershed needs an 8-bit three-channel image and rewrites markers in place.
            Cv2.CvtColor(normalized, watershedInput, ColorConversionCodes.GRAY2BGR);
            Cv2.Watershed(watershedInput, markers);

            using Mat laplacian = new();
            Cv2.Laplacian(heightMat, laplacian, MatType.CV_32FC1, 3);
            double pixelAreaUm2 = (pixelSizeXMm + pixelSizeYMm) / 2.0 * 1000.0;
            var peakPoints = new List<PointInt>();
            double curvatureSum = 0;
            int curvatureCount = 0;
            double heightSum = 0;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    if (peakMask.At<byte>(y, x) == 0)
                        continue;
                    // All peak pixels still feed the sums below; only the stored list is capped.
                    if (peakPoints.Count < MaxBoundaryPolygons)
                        peakPoints.Add(new PointInt(x, y));
                    // Negative Laplacian values at tops give positive curvature, and only those
                    // are averaged.
                    double curvature = -0.5 * laplacian.At<float>(y, x) / (pixelAreaUm2 * pixelAreaUm2);
                    if (curvature > 0)
                    {
                        curvatureSum += curvature;
                        curvatureCount++;
                    }
                    // Accumulates height above the grid mean at each peak-mask pixel.
                    heightSum += heightMat.At<float>(y, x) - mean;
                }
            }

            var markerAreaPixels = new Dictionary<int, int>();
            int watershedBoundaryPixels = 0;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    int marker = markers.At<int>(y, x);
                    if (marker > 0)
                        markerAreaPixels[marker] = markerAreaPixels.GetValueOrDefault(marker) + 1;
                    // Counts peak-mask pixels, the divisor for the mean height below.
                    if (peakMask.At<byte>(y, x) != 0)
                        watershedBoundaryPixels++;
                }
            }
            double pixelArea = pixelSizeXMm * pixelSizeYMm;
            // Pixel sizes are in millimetres, so PeakDensity is peaks per square millimetre.
            double totalArea = columns * rows * pixelArea;
            double meanFeatureArea = markerAreaPixels.Count > 0 ? markerAreaPixels.Values.Average() * pixelArea : 0.0;

            using Mat boundaryMask = new();
            // Selects the -1 pixels the watershed left on the lines between regions.
            Cv2.Compare(markers, -1.0, boundaryMask, CmpTypes.EQ);
            boundaryMask.ConvertTo(boundaryMask, MatType.CV_8UC1);
            Cv2.FindContours(boundaryMask, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
            // Contours with fewer than three points are dropped and the longest are kept first.
            var boundaryPolygons = contours
                .Where(contour => contour.Length >= 3)
                .OrderByDescending(contour => contour.Length)
                .Take(MaxBoundaryPolygons)
                .Select(contour => (IReadOnlyList<PointInt>)contour.Select(point => new PointInt(point.X, point.Y)).ToList())
                .ToList();

            return new Result(
                totalMarkers,
                totalMarkers / totalArea,
                curvatureCount > 0 ? curvatureSum / curvatureCount : 0.0,
                meanFeatureArea,
                watershedBoundaryPixels > 0 ? heightSum / watershedBoundaryPixels : 0.0,
                boundaryPolygons,
                peakPoints);
        }

        public sealed record Result(int PeakCount, double PeakDensity, double MeanPeakCurvature, double MeanFeatureArea, double MeanFeatureHeight, IReadOnlyList<IReadOnlyList<PointInt>> Boundaries, IReadOnlyList<PointInt> Peaks);
    }
}
