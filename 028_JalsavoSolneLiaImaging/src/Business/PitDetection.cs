/*
 * Finds small regions lying well below the average height of a grid and summarizes them.
 * DetectPits smooths the grid, marks cells more than depthFactor standard deviations below the
 * mean, and groups them into 8-connected regions. It keeps only regions no larger than maxAreaMm2,
 * then takes each region's lowest smoothed height and traces the outer contours of the kept cells.
 * Count, density, mean depth, mean area and contours are returned in a Result.
 */
using OpenCvSharp;
using Jalsavo.SolneLia.Entities;

namespace Jalsavo.SolneLia.Imaging.Business;

public static class PitDetection
{
    private const int MaxContours = 1500;

    public static Result? DetectPits(float[] heightValues, int columns, int rows, double pixelSizeXMm, double pixelSizeYMm, double depthFactor = 2.0, double maxAreaMm2 = 0.05)
    {
        // Returns null for grids under 16x16, too few values, or non-positive or NaN pixel sizes;
        // values past columns*rows are ignored.
        if (columns < 16 || rows < 16 || heightValues.Length < columns * rows || !(pixelSizeXMm > 0.0) || !(pixelSizeYMm > 0.0))
        {
            return null;
        }

        using Mat matrix = ImagingMats.FromFloatGrid(heightValues.AsSpan(0, columns * rows), columns, rows);
        // The blur is in place, so depths read later come from smoothed heights.
        Cv2.GaussianBlur(matrix, matrix, new Size(3, 3), 0.0, 0.0, BorderTypes.Reflect101);
        Cv2.MeanStdDev(matrix, out Scalar mean, out Scalar stdDev);
        double mean32 = mean.Val0;
        double std32 = stdDev.Val0;
        // A flat grid or NaN statistics yield null.
        if (!(std32 > 0.0))
        {
            return null;
        }

        // Example: mean 10, std 0.5, depthFactor 2 gives threshold 9; BinaryInv sets cells at or
        // below 9 to 255.
        double threshold32 = mean32 - depthFactor * std32;
        using Mat thresholdMask = new Mat();
        Cv2.Threshold(matrix, thresholdMask, threshold32, 255.0, ThresholdTypes.BinaryInv);
        thresholdMask.ConvertTo(thresholdMask, MatType.CV_8UC1);

        using Mat labels = new Mat();
        using Mat stats = new Mat();
        using Mat centroids = new Mat();
        int componentCount = Cv2.ConnectedComponentsWithStats(thresholdMask, labels, stats, centroids, PixelConnectivity.Connectivity8);
        double pixelArea = pixelSizeXMm * pixelSizeYMm;
        HashSet<int> retainedLabels = new HashSet<int>();
        double totalArea = 0.0;
        // Label 0 is the background.
        for (int label = 1; label < componentCount; label++)
        {
            int area = stats.At<int>(label, (int)ConnectedComponentsTypes.Area);
            double areaMm2 = area * pixelArea;
            // Example: 0.01 mm pixels cover 0.0001 mm² each, so regions of up to 500 cells pass
            // the default 0.05 limit.
            if (!(areaMm2 <= maxAreaMm2))
            {
                continue;
            }

            retainedLabels.Add(label);
            totalArea += areaMm2;
        }

        if (retainedLabels.Count == 0)
        {
            return new Result(0, 0.0, 0.0, 0.0, Array.Empty<IReadOnlyList<PointInt>>());
        }

        Dictionary<int, double> pitDepths = new Dictionary<int, double>();
        using Mat retainedMask = new Mat(rows, columns, MatType.CV_8UC1, Scalar.Black);
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                int label = labels.At<int>(y, x);
                if (!retainedLabels.Contains(label))
                {
                    continue;
                }

                retainedMask.Set(y, x, (byte)255);
                double depth = matrix.At<float>(y, x);
                // Keeps the minimum smoothed height per kept label; its distance below mean32
                // becomes that region's depth.
                if (!pitDepths.TryGetValue(label, out double current) || depth < current)
                {
                    pitDepths[label] = depth;
                }
            }
        }

        Cv2.FindContours(retainedMask, out Point[][] opencvContours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // Dropping short contours and capping at MaxContours means Contours can hold fewer entries
        // than PitCount.
        IReadOnlyList<IReadOnlyList<PointInt>> contours = opencvContours
            .Where(contour => contour.Length >= 3)
            .Take(MaxContours)
            .Select(contour => (IReadOnlyList<PointInt>)contour.Select(point => new PointInt(point.X, point.Y)).ToList())
            .ToList();

        int mapArea = columns * rows;
        double mapAreaMm2 = mapArea * pixelArea;
        // PitDensity is regions per mm² of the whole grid; MeanArea averages over kept regions
        // only.
        return new Result(
            retainedLabels.Count,
            retainedLabels.Count / mapAreaMm2,
            pitDepths.Values.Average(depth => mean32 - depth),
            totalArea / retainedLabels.Count,
            contours);
    }

    public sealed record Result(int PitCount, double PitDensity, double MeanDepth, double MeanArea, IReadOnlyList<IReadOnlyList<PointInt>> Contours);
}
