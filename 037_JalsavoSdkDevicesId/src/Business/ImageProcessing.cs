/*
 * Turns raw camera frames into the calibration data an IdDevice needs: an exposure setting, the
 * tilt of a checkerboard target, and positions of graticule bars used to place regions of interest
 * and crop margins. AutoExpose runs a measure-and-adjust loop through the acquisition strategy,
 * reading brightness with MeasureCountsAsync. DetectRotation flips a frame 180°, isolates the dark
 * checkerboard blobs with a morphological opening and connected components, fits a minimum-area
 * rectangle, and stores its top-edge tilt in the static CorrectionAngle. AlignRois then derotates
 * a new frame by that angle, runs gradient edge detection, and writes ROI sizes, positions, crop
 * values and scale onto the device; until DetectRotation succeeds the angle is zero and no
 * derotation happens. CreateCroppedGray16Frame crops later frames by ImageCropOffsets and scales
 * them to 16 bits.
 */
using Jalsavo.Sdk.Devices.Id.Models;
using Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies;
using Jalsavo.SeltaVex.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Jalsavo.Sdk.Devices.Id.Business
{
    /// <summary>
    /// All members are static, so the rotation angle, crop offsets, margins and scratch buffers are
    /// process-wide state that every call reads and overwrites, whichever device or thread makes
    /// it.
    /// </summary>
    public class ImageProcessing
    {
        #region Fields
        /// <summary>
        /// Gates drawing of the groups passed as the first list to CreateColoredLinesImage; only
        /// the overlay image changes, never the detected edges or ROI positions.
        /// </summary>
        public static bool ShowLineGroupsHorizontal = true;

        /// <summary>
        /// Gates drawing of the groups passed as the second list to CreateColoredLinesImage, with
        /// the same limited scope as the flag above.
        /// </summary>
        public static bool ShowLineGroupsVertical = true;

        /// <summary>
        /// Upper limits, in pixels, for the margins AlignRois keeps around the detected bars before
        /// cropping; a margin is reduced below its limit only where the full limit would reach past
        /// the image edge.
        /// </summary>
        private const int _maxTopOffset = 207;
        private const int _maxBottomOffset = 250;
        private const int _maxLeftOffset = 36;
        private const int _maxRightOffset = 36;

        /// <summary>
        /// Margins used by the most recent crop calculation; AlignRois overwrites all four on each
        /// successful run, so these initial values are replaced the first time alignment succeeds.
        /// </summary>
        private static int _topOffset = 137;
        private static int _bottomOffset = 170;
        private static int _leftOffset = 22;
        private static int _rightOffset = 22;

        /// <summary>
        /// Tilt in radians, written by DetectRotation and read by AlignRois to derotate its frame;
        /// it is zero until DetectRotation runs and is set back to zero when no bounding box is
        /// found.
        /// </summary>
        public static double CorrectionAngle;
        /// <summary>
        /// Crop margins in the order top, bottom, left, right; the array reference is readonly but
        /// its elements are not, and both ConvertTo16BitPerPixelWithCrop and
        /// CreateCroppedGray16Frame read them, so the returned dimensions only match the buffer if
        /// they do not change in between.
        /// </summary>
        public static readonly int[] ImageCropOffsets = new int[] { 0, 0, 0, 0 };

        public static byte[] MeasurementImageBuffer;
        private static byte[] _liveViewImageBuffer;
        /// <summary>
        /// Scratch frame shared by MeasureCountsAsync and AlignRois; each call replaces it, so it
        /// only holds the latest frame from whichever ran last.
        /// </summary>
        private static byte[] _generalImageBuffer;
        #endregion

        #region Checkerboard Helpers

        /// <summary>
        /// Collects every pixel whose little-endian 16-bit value is below 32768, the lower half of
        /// the range, and fits a minimum-area rectangle around their convex hull. With fewer than
        /// four such pixels it returns null, which also keeps ConvexHull away from an empty list.
        /// Indices past the end of the buffer are skipped, so a short buffer simply yields fewer
        /// points.
        /// </summary>
        private static PointD[] GetBoundingBox(byte[] checkerboardMask, int width, int height)
        {
            var whitePoints = new List<PointD>();

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int idx = (y * width + x) * 2;

                    if (idx + 1 >= checkerboardMask.Length)
                        continue;

                    var value = (ushort)(checkerboardMask[idx] | (checkerboardMask[idx + 1] << 8));

                    if (value < 32768)
                        whitePoints.Add(new PointD(x, y));
                }
            }

            return whitePoints.Count >= 4 ? MinAreaRect(ConvexHull(whitePoints)) : null;
        }

        /// <summary>
        /// Monotone-chain hull: points sorted by X then Y are swept forward for the lower chain and
        /// backward for the upper chain, popping the last point while the turn through it has a
        /// cross product of zero or less. Collinear points are therefore dropped from the hull. An
        /// empty input would throw on RemoveAt, so callers pass at least four points.
        /// </summary>
        private static List<PointD> ConvexHull(List<PointD> pts)
        {
            var sorted = pts.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var lower = new List<PointD>();

            foreach (var p in sorted)
            {
                while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            var upper = new List<PointD>();
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                var p = sorted[i];
                while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // Each chain ends on the point where the other begins, so dropping the last point of
            // both keeps the leftmost and rightmost points from appearing twice.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);

            return lower;
        }

        /// <summary>
        /// Z component of (a − o) × (b − o): positive for a counter-clockwise turn in x-right/y-up
        /// axes, zero when the three points are collinear. Example: o = (0,0), a = (1,0), b = (1,1)
        /// gives 1×1 − 0×1 = 1.
        /// </summary>
        private static double Cross(PointD o, PointD a, PointD b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Tries each hull edge as one side of the rectangle: all hull points are rotated by minus
        /// that edge's angle around its start point so the edge lies on the X axis, the
        /// axis-aligned extent gives an area, and the smallest area wins. The winning corners are
        /// rotated back by the inverse transform, so the four points are in image coordinates, in
        /// order around the box. Returns null for an empty hull; a one-point hull yields four
        /// identical points.
        /// </summary>
        private static PointD[] MinAreaRect(List<PointD> hull)
        {
            if (hull.Count == 0)
                return null;

            int n = hull.Count;
            double minArea = double.MaxValue;
            PointD[] bestBox = null;

            for (int i = 0; i < n; i++)
            {
                var p0 = hull[i];
                var p1 = hull[(i + 1) % n];

                // Example: an edge from (0,0) to (10,10) has angle 45°, so points are rotated by
                // −45° and that edge maps onto the positive X axis.
                double angle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
                double cos = Math.Cos(-angle);
                double sin = Math.Sin(-angle);

                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;

                foreach (var p in hull)
                {
                    double rx = (p.X - p0.X) * cos - (p.Y - p0.Y) * sin;
                    double ry = (p.X - p0.X) * sin + (p.Y - p0.Y) * cos;

                    minX = Math.Min(minX, rx);
                    maxX = Math.Max(maxX, rx);
                    minY = Math.Min(minY, ry);
                    maxY = Math.Max(maxY, ry);
                }

                double area = (maxX - minX) * (maxY - minY);
                if (area < minArea)
                {
                    minArea = area;

                    var boxPoints = new[]
                    {
                        new PointD(minX, minY),
                        new PointD(maxX, minY),
                        new PointD(maxX, maxY),
                        new PointD(minX, maxY)
                    };

                    bestBox = boxPoints.Select(pt => new PointD(
                            pt.X * cos + pt.Y * sin + p0.X,
                            -pt.X * sin + pt.Y * cos + p0.Y)).ToArray();
                }
            }

            return bestBox;
        }

        /// <summary>
        /// Isolates the dark checkerboard squares: pixels below the median are marked, a 17×17
        /// erosion followed by a dilation removes any region that cannot contain a full 17×17
        /// square, 4-connected components are labelled, and up to three of the largest that are
        /// also among the darkest are kept. The output matches the input size; kept regions hold
        /// their original value, or a distinct synthetic gray when outputMask is set, and all other
        /// pixels get the median.
        /// </summary>
        private static byte[] FilterCheckerboard(byte[] buffer, int width, int height, bool outputMask = false)
        {
            var sw = Stopwatch.StartNew();

            int[,] input = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    input[y, x] = BitConverter.ToUInt16(buffer, (y * width + x) * 2);

            var pixelValues = new int[width * height];
            int index = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixelValues[index++] = input[y, x];

            // Threshold is the element at index Length/2 of the sorted values, the upper of the
            // two middle values for an even count. Example: 5, 9, 2, 7 sorts to 2, 5, 7, 9 and
            // gives 7.
            Array.Sort(pixelValues);
            int threshold = pixelValues[pixelValues.Length / 2];

            bool[,] bin = new bool[height, width];
            // Only pixels strictly below the median become foreground, so at most half the image
            // is foreground whatever the exposure.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bin[y, x] = input[y, x] < threshold;
            sw.Stop();
            bool[,] erodeStep1 = new bool[height, width];
            bool[,] erodeStep2 = new bool[height, width];

            // Integral image for step 1
            int[,] integral = new int[height + 1, width + 1];
            // Summed-area table with a zero row and column of padding: integral[y,x] counts
            // foreground pixels in rows 0..y−1 and columns 0..x−1, so any rectangle sum takes four
            // lookups with no bounds checks.
            for (int y = 1; y <= height; y++)
                for (int x = 1; x <= width; x++)
                    integral[y, x] = (bin[y - 1, x - 1] ? 1 : 0)
                                   + integral[y - 1, x]
                                   + integral[y, x - 1]
                                   - integral[y - 1, x - 1];

            // Erosion: a pixel survives only if all 289 pixels of the 17×17 window centred on it
            // are foreground. Pixels within 8 of the border stay false because the window would
            // leave the image. Example: at x = y = 8 the window spans 0..16 and the sum reads
            // integral[17,17] − integral[0,17] − integral[17,0] + integral[0,0].
            for (int y = 8; y < height - 8; y++)
                for (int x = 8; x < width - 8; x++)
                {
                    int x1 = x - 8, y1 = y - 8;
                    int x2 = x + 8, y2 = y + 8;

                    int count = integral[y2 + 1, x2 + 1] - integral[y1, x2 + 1]
                              - integral[y2 + 1, x1] + integral[y1, x1];

                    erodeStep1[y, x] = (count == 17 * 17);
                }
            // Integral image for step 2
            int[,] integral2 = new int[height + 1, width + 1];
            for (int y = 1; y <= height; y++)
                for (int x = 1; x <= width; x++)
                    integral2[y, x] = (erodeStep1[y - 1, x - 1] ? 1 : 0)
                                    + integral2[y - 1, x]
                                    + integral2[y, x - 1]
                                    - integral2[y - 1, x - 1];
            // Dilation of the eroded mask with the same window: a pixel is set if any eroded pixel
            // lies within 8 pixels in both directions, which grows the survivors back to roughly
            // their original extent.
            for (int y = 8; y < height - 8; y++)
                for (int x = 8; x < width - 8; x++)
                {
                    int x1 = x - 8, y1 = y - 8;
                    int x2 = x + 8, y2 = y + 8;

                    int count = integral2[y2 + 1, x2 + 1] - integral2[y1, x2 + 1]
                              - integral2[y2 + 1, x1] + integral2[y1, x1];

                    erodeStep2[y, x] = (count > 0);
                }
            // Connected components using a queue for BFS
            int[,] labels = new int[height, width];
            int nextLabel = 1;

            var labelSizes = new Dictionary<int, int>();
            var labelBrightness = new Dictionary<int, long>();

            int[] dx = { -1, 1, 0, 0 };
            int[] dy = { 0, 0, -1, 1 };

            // Breadth-first flood fill over 4-neighbours; labels start at 1, so 0 means unvisited
            // or background. Each pixel is labelled when it is enqueued, so it can never be queued
            // twice. Size and the sum of original intensities, not binary values, are stored per
            // label for the selection below.
            for (int y0 = 0; y0 < height; y0++)
                for (int x0 = 0; x0 < width; x0++)
                {
                    if (!erodeStep2[y0, x0] || labels[y0, x0] != 0)
                        continue;

                    int size = 0;
                    long totalBrightness = 0;
                    var queue = new Queue<PointD>();
                    queue.Enqueue(new PointD(x0, y0));
                    labels[y0, x0] = nextLabel;

                    while (queue.Count > 0)
                    {
                        var pt = queue.Dequeue();
                        int x = (int)pt.X;
                        int y = (int)pt.Y;
                        size++;
                        totalBrightness += input[y, x];

                        for (int i = 0; i < 4; i++)
                        {
                            int nx = x + dx[i], ny = y + dy[i];
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                                continue;
                            if (!erodeStep2[ny, nx] || labels[ny, nx] != 0)
                                continue;

                            labels[ny, nx] = nextLabel;
                            queue.Enqueue(new PointD(nx, ny));
                        }
                    }

                    labelSizes[nextLabel] = size;
                    labelBrightness[nextLabel] = totalBrightness;
                    nextLabel++;
                }
            // Components smaller than 1% of the image are ignored; a 1000×800 image needs 8000
            // pixels. If none qualify, meanBrightness is empty and Min() throws
            // InvalidOperationException to the caller.
            var minArea = (width * height) / 100;

            // Select largest + darkest among top-3 components
            // Step 1: Only consider components with size >= minArea
            var filteredSizes = labelSizes
                .Where(kv => kv.Value >= minArea)
                .OrderByDescending(kv => kv.Value)
                .Take(3)
                .Select(kv => kv.Key)
                .ToList();

            // Compute mean brightness per label
            var meanBrightness = new Dictionary<int, double>();
            foreach (var lbl in filteredSizes)
                meanBrightness[lbl] = (double)labelBrightness[lbl] / labelSizes[lbl];

            // Step 2: Stats
            var minBrightness = meanBrightness.Values.Min();
            // Components whose mean lies within 15% above the darkest candidate's mean are kept.
            // Example: means 1000, 1100 and 1300 give a limit of 1150, so the first two survive.
            var brightTolerance = 0.15;

            // Step 3: Filter within tolerance percentage of min brightness
            var maxAllowed = minBrightness * (1 + brightTolerance);

            var filteredBright = meanBrightness
                .Where(kv => kv.Value <= maxAllowed)
                .Select(kv => kv.Key)
                .ToList();
            var checkerRegions = filteredBright;
            var brightColors = new Dictionary<int, ushort>();

            if (outputMask)
            {
                int count = checkerRegions.Count;
                for (int i = 0; i < count; i++)
                {
                    // assign a value spread over the upper range
                    ushort value = (ushort)(0x2000 + (i * (0xC000 / Math.Max(1, count - 1))));
                    brightColors[checkerRegions[i]] = value;
                }
            }

            // Everything outside the kept regions is filled with the median threshold rather than
            // zero.
            ushort bgValue = (ushort)threshold;
            var result = new byte[buffer.Length];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ushort val;
                    if (checkerRegions.Contains(labels[y, x]))
                    {
                        if (outputMask)
                        {
                            val = brightColors[labels[y, x]];
                        }
                        else
                        {
                            val = (ushort)input[y, x]; // Use actual pixel value for checkerboard regions
                        }
                    }
                    else
                    {
                        val = bgValue;
                    }

                    // Low byte first, matching the little-endian reads in GetBoundingBox.
                    int outIndex = (y * width + x) * 2;
                    result[outIndex] = (byte)(val & 0xFF);
                    result[outIndex + 1] = (byte)((val >> 8) & 0xFF);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the checkerboard tilt as (degrees, radians). The frame is scaled to 16 bits and
        /// flipped 180° before filtering; of the box corners, the two with the smallest Y are taken
        /// as the top edge, and the angle of the vector from the left one to the right one is
        /// measured. Since image Y grows downward, a positive angle means the right corner sits
        /// lower. When no box is found it logs an error and returns (0, 0).
        /// </summary>
        private static Tuple<double, double> GetAlignmentAngle(byte[] buffer, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            byte[] temp = RotateImage180(ConvertTo16BitPerPixel(buffer, imageBitsPerPixel), imageWidth, imageHeight);
            
            Stopwatch sw = Stopwatch.StartNew();
            byte[] processed = FilterCheckerboard(temp, imageWidth, imageHeight);
            sw.Stop();
            PointD[] boundingBox = GetBoundingBox(processed, imageWidth, imageHeight);

            if (boundingBox == null || boundingBox.Length < 4)
            {
                RLog.Error("Failed to detect checkerboard corners. Please ensure the image is clear and try again.");

                return new Tuple<double, double>(0, 0);
            }

            // Ties in Y are broken by X; the comparison below orders the chosen pair by X in any
            // case.
            var sorted = boundingBox.OrderBy(p => p.Y).ThenBy(p => p.X).Take(2).ToArray();

            PointD topLeft, topRight;

            if (sorted[0].X < sorted[1].X)
            {
                topLeft = sorted[0];
                topRight = sorted[1];
            }
            else
            {
                topLeft = sorted[1];
                topRight = sorted[0];
            }

            double deltaX = topRight.X - topLeft.X;
            double deltaY = topRight.Y - topLeft.Y;

            // Example: top-left (100, 200) and top-right (300, 210) give atan2(10, 200) ≈ 0.0500
            // rad ≈ 2.86°.
            double rotationAngle = Math.Atan2(deltaY, deltaX);
            double rotationAngleDegrees = rotationAngle * (180.0 / Math.PI);

            return new Tuple<double, double>(rotationAngleDegrees, rotationAngle);
        }

      
        /// <summary>
        /// Samples a 16-bit image at a fractional position by weighting the four surrounding pixels
        /// by distance. The right and bottom neighbours are clamped to the last column and row,
        /// where dx or dy is zero for in-range input, so edge pixels come back unchanged. Callers
        /// keep 0 ≤ x ≤ width−1 and 0 ≤ y ≤ height−1. Example: at (2.25, 3.5) the weights are
        /// 0.375, 0.125, 0.375 and 0.125 for (2,3), (3,3), (2,4) and (3,4).
        /// </summary>
        private static double GetBilinearInterpolatedPixel(byte[] buffer, int width, int height, double x, double y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = Math.Min(x0 + 1, width - 1);
            int y1 = Math.Min(y0 + 1, height - 1);

            double dx = x - x0;
            double dy = y - y0;

            ushort v00 = BitConverter.ToUInt16(buffer, (y0 * width + x0) * 2);
            ushort v10 = BitConverter.ToUInt16(buffer, (y0 * width + x1) * 2);
            ushort v01 = BitConverter.ToUInt16(buffer, (y1 * width + x0) * 2);
            ushort v11 = BitConverter.ToUInt16(buffer, (y1 * width + x1) * 2);

            double top = v00 * (1 - dx) + v10 * dx;
            double bottom = v01 * (1 - dx) + v11 * dx;
            return top * (1 - dy) + bottom * dy;
        }

        /// <summary>
        /// Rotates a 2-byte-per-pixel image about its centre by inverse mapping: each output
        /// pixel's offset from the centre is rotated by +angleRad to find its source position,
        /// which is sampled bilinearly. Sources outside the frame are clamped to the border, so
        /// corners exposed by the rotation repeat edge pixels instead of going black. Rows run in
        /// parallel and each writes only its own slice of the output. Output size equals input
        /// size.
        /// </summary>
        public static byte[] RotateImageBilinear(byte[] buffer, int width, int height, double angleRad)
        {
            byte[] output = new byte[buffer.Length];

            double cos = Math.Cos(-angleRad);
            double sin = Math.Sin(-angleRad);
            double cx = width / 2.0;
            double cy = height / 2.0;

            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    double xTranslated = x - cx;
                    double yTranslated = y - cy;

                    double srcX = (xTranslated * cos + yTranslated * sin) + cx;
                    double srcY = (-xTranslated * sin + yTranslated * cos) + cy;

                    // Clamp
                    srcX = Math.Max(0, Math.Min(width - 1, srcX));
                    srcY = Math.Max(0, Math.Min(height - 1, srcY));

                    // Bilinear sample
                    ushort interpolated = (ushort)Math.Round(GetBilinearInterpolatedPixel(buffer, width, height, srcX, srcY));

                    int dstIndex = (y * width + x) * 2;
                    output[dstIndex] = (byte)(interpolated & 0xFF);
                    output[dstIndex + 1] = (byte)((interpolated >> 8) & 0xFF);
                }
            });

            return output;
        }

        /// <summary>
        /// Reversing the order of the 2-byte pixels flips both axes, which equals a 180° rotation;
        /// the two bytes inside each pixel keep their order. Example: in a 3×2 image pixel 0 moves
        /// to slot 5 and pixel 5 to slot 0.
        /// </summary>
        public static byte[] RotateImage180(byte[] buffer, int width, int height)
        {
            int totalPixels = width * height;
            byte[] rotatedBuffer = new byte[buffer.Length];

            // Reverse the pixel order
            for (int i = 0; i < totalPixels; i++)
            {
                int srcIndex = i * 2;
                int dstIndex = (totalPixels - 1 - i) * 2;
                rotatedBuffer[dstIndex] = buffer[srcIndex];
                rotatedBuffer[dstIndex + 1] = buffer[srcIndex + 1];
            }

            return rotatedBuffer;
        }

        /// <summary>
        /// Reads consecutive byte pairs as unsigned 16-bit values, one int per pixel; a trailing
        /// odd byte is ignored because the count is Length/2. Parallel iterations write distinct
        /// indices.
        /// </summary>
        public static int[] ConvertToUInt16(byte[] buffer)
        {
            int pixelCount = buffer.Length / 2;
            int[] outputValues = new int[pixelCount];

            Parallel.For(0, pixelCount, index =>
            {
                outputValues[index] = BitConverter.ToUInt16(buffer, index * 2);
            });

            return outputValues;
        }

        /// <summary>
        /// Scales 10- or 12-bit samples held in 2-byte words to the full 16-bit range by shifting
        /// left, and copies 16-bit data unchanged; any other depth throws ArgumentException.
        /// Example: the 10-bit maximum 1023 &lt;&lt; 6 = 65472 and the 12-bit maximum 4095 &lt;&lt;
        /// 4 = 65520. Bits above the declared depth are shifted out when the result is cast back to
        /// ushort. A new array of the same length is returned in each supported case.
        /// </summary>
        private static byte[] ConvertTo16BitPerPixel(byte[] buffer, int imageBitsPerPixel)
        {
            byte[] imageBuffer = new byte[buffer.Length];
            if (imageBitsPerPixel == 10)
            {
                for (int i = 0; i < buffer.Length; i += 2)
                {
                    ushort data10 = (ushort)(buffer[i] | (buffer[i + 1] << 8)); // Read as 10-bit
                    data10 <<= 6;
                    imageBuffer[i] = (byte)(data10 & 0xFF);             // Low byte
                    imageBuffer[i + 1] = (byte)((data10 >> 8) & 0xFF);  // High byte
                }
            }
            else if (imageBitsPerPixel == 12)
            {
                for (int i = 0; i < buffer.Length; i += 2)
                {
                    ushort data12 = (ushort)(buffer[i] | (buffer[i + 1] << 8)); // Read as 12-bit
                    data12 <<= 4;
                    imageBuffer[i] = (byte)(data12 & 0xFF);             // Low byte
                    imageBuffer[i + 1] = (byte)((data12 >> 8) & 0xFF);  // High byte
                }
            }
            else if (imageBitsPerPixel == 16)
            {
                Buffer.BlockCopy(buffer, 0, imageBuffer, 0, buffer.Length);
            }
            else
            {
                throw new ArgumentException($"Unsupported imageBitsPerPixel value: {imageBitsPerPixel}");
            }
            return imageBuffer;
        }
        /// <summary>
        /// Copies the rectangle left after removing the ImageCropOffsets margins, row by row, then
        /// applies the bit-depth scaling of ConvertTo16BitPerPixel. Example: a 1000×800 image with
        /// top 10, bottom 20, left 30 and right 40 becomes 930×770, and the first row copied starts
        /// at byte ((10×1000)+30)×2 = 20060. Margins summing to the full width or height produce an
        /// empty buffer.
        /// </summary>
        private static byte[] ConvertTo16BitPerPixelWithCrop(byte[] buffer, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            int top = ImageCropOffsets[0];
            int bottom = ImageCropOffsets[1];
            int left = ImageCropOffsets[2];
            int right = ImageCropOffsets[3];

            int croppedWidth = imageWidth - right - left;
            int croppedHeight = imageHeight - top - bottom;

            // Calculate bytes per pixel based on bit depth
            int bytesPerPixel;
            switch (imageBitsPerPixel)
            {
                case 10:
                case 12:
                case 16:
                    bytesPerPixel = 2; // All formats use 2 bytes per pixel in memory
                    break;
                default:
                    throw new ArgumentException($"Unsupported imageBitsPerPixel value: {imageBitsPerPixel}");
            }

            byte[] croppedBuffer = new byte[croppedWidth * croppedHeight * bytesPerPixel];

            for (int row = 0; row < croppedHeight; row++)
            {
                int srcOffset = ((top + row) * imageWidth + left) * bytesPerPixel;
                int dstOffset = row * croppedWidth * bytesPerPixel;
                Buffer.BlockCopy(buffer, srcOffset, croppedBuffer, dstOffset, croppedWidth * bytesPerPixel);
            }

            // Always produce one canonical output format downstream.
            return ConvertTo16BitPerPixel(croppedBuffer, imageBitsPerPixel);
        }

        #endregion

        #region Roi Helpers
        /// <summary>
        /// Locates the graticule bars and derives ROI centres from them. Central differences give
        /// gradient magnitudes on the interior (width−2)×(height−2) grid, short runs are removed,
        /// surviving responses get sub-pixel positions, points are clustered into lines, and the
        /// most evenly spaced four X edges and three Y edges are chosen. The outer edges set the
        /// scale, and fixed millimetre offsets from the top-left edge give each centre. Any
        /// exception, including too few edges, is caught and returned with Success false and
        /// ErrorReport set.
        /// </summary>
        private static EdgeDetectionResult SimpleEdgeDetection(int[] imageData, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            EdgeDetectionResult result = new EdgeDetectionResult();
            
            try
            {
                int width = imageWidth - 2;
                int height = imageHeight - 2;
                int totalPixels = width * height;

                var xDerivatives = new int[totalPixels];
                var yDerivatives = new int[totalPixels];

                Parallel.For(0, height, y =>
                {
                    // Full-image row y+1 maps to derivative row y and column x to x−1, so
                    // derivative index i belongs to full-image pixel ((i % width)+1, i / width +
                    // 1).
                    int currentRow = y + 1;
                    int baseIndex = y * width;
                    int indexOffsetRow = currentRow * imageWidth;

                    for (int x = 1; x < imageWidth - 1; x++)
                    {
                        int localIndex = baseIndex + (x - 1);

                        int left = imageData[indexOffsetRow + x - 1];
                        int right = imageData[indexOffsetRow + x + 1];
                        int top = imageData[(currentRow - 1) * imageWidth + x];
                        int down = imageData[(currentRow + 1) * imageWidth + x];

                        // Half the absolute central difference: xDerivatives respond to change
                        // along a row, yDerivatives to change down a column. Example: left 1000
                        // and right 3000 give 1000.
                        xDerivatives[localIndex] = Math.Abs(left - right) / 2;
                        yDerivatives[localIndex] = Math.Abs(top - down) / 2;
                    }
                });

                // Weak and short responses are zeroed in place, so later steps only see values
                // lying on long straight runs.
                FilterSmallLines(xDerivatives, yDerivatives, width, height, imageWidth);

                result.XDerivatives = xDerivatives.ToList();
                result.YDerivatives = yDerivatives.ToList();

                var yDevCoordinates = new List<EdgeCoordinate>();
                // A parabola through the value and its left and right neighbours in the flat array
                // moves X by the vertex offset, clamped to ±0.5. Example: neighbours 1, 4, 3 give
                // 0.5×(1−3)/(1−8+3) = 0.25; equal outer neighbours give 0.
                for (int i = 0; i < result.YDerivatives.Count; i++)
                {
                    if (result.YDerivatives[i] == 0) continue;

                    int center = i;
                    int left = center - 1;
                    int right = center + 1;

                    if (left < 0 || right >= result.YDerivatives.Count) continue;

                    double y0 = result.YDerivatives[left];
                    double y1 = result.YDerivatives[center];
                    double y2 = result.YDerivatives[right];

                    double denominator = y0 - 2 * y1 + y2;
                    double offset = denominator == 0 ? 0 : 0.5 * (y0 - y2) / denominator;
                    offset = Math.Max(-0.5, Math.Min(0.5, offset));
                    double x = ((i % width) + 1) + offset;
                    // Y is the flat index over the row width plus one, rounded to one decimal, so
                    // it carries the column position as a fraction; width 1000 and i = 2500 give
                    // 3.5.
                    double y = Math.Round((double)i / width + 1, 1, MidpointRounding.ToEven);

                    if (x >= 0 && x < imageWidth && y >= 0 && y < imageHeight)
                        yDevCoordinates.Add(new EdgeCoordinate(x, y));
                }

                var xDevCoordinates = new List<EdgeCoordinate>();
                // Same refinement for the X derivatives; the neighbours used are again the
                // horizontal ones in the flat array.
                for (int i = 0; i < result.XDerivatives.Count; i++)
                {
                    if (result.XDerivatives[i] == 0) continue;

                    int center = i;
                    int left = center - 1;
                    int right = center + 1;

                    if (left < 0 || right >= result.XDerivatives.Count) continue;

                    double x0 = result.XDerivatives[left];
                    double x1 = result.XDerivatives[center];
                    double x2 = result.XDerivatives[right];

                    double denominator = x0 - 2 * x1 + x2;
                    double offset = denominator == 0 ? 0 : 0.5 * (x0 - x2) / denominator;
                    offset = Math.Max(-0.5, Math.Min(0.5, offset));
                    double x = ((i % width) + 1) + offset;
                    double y = Math.Round((double)i / width + 1, 1, MidpointRounding.ToEven);

                    if (x >= 0 && x < imageWidth && y >= 0 && y < imageHeight)
                        xDevCoordinates.Add(new EdgeCoordinate(x, y));
                }

                // Combined magnitude image: the low two bytes of each x+y sum, low byte first,
                // then shifted by the bit depth like camera data. Each half-difference is at most
                // 32767, so the sum fits in 16 bits.
                result.Derivatives = new List<byte>();
                for (int i = 0; i < result.XDerivatives.Count; i++)
                {
                    byte[] combined = BitConverter.GetBytes(result.XDerivatives[i] + result.YDerivatives[i]);
                    result.Derivatives.Add(combined[0]);
                    result.Derivatives.Add(combined[1]);
                }

                result.Derivatives = ConvertTo16BitPerPixel(result.Derivatives.ToArray(), imageBitsPerPixel).ToList();

                // Points sorted by Y open a new group whenever Y jumps more than 50 pixels past
                // the previous point, so each group collects one band of nearby rows; each group
                // is then reordered by X.
                int gapThreshold = 50;
                List<List<EdgeCoordinate>> verticalGroups = new();
                foreach (var coord in yDevCoordinates.OrderBy(c => c.Y).ToList())
                {
                    if (verticalGroups.Count == 0 || Math.Abs(coord.Y - verticalGroups.Last().Last().Y) > gapThreshold)
                        verticalGroups.Add(new List<EdgeCoordinate> { coord });
                    else
                        verticalGroups.Last().Add(coord);
                }

                verticalGroups = verticalGroups.Select(g => g.OrderBy(c => c.X).ToList()).ToList();

                // Same clustering for the X-derivative points along X, with each group reordered
                // by Y.
                List<List<EdgeCoordinate>> horizontalGroups = new();
                foreach (var coord in xDevCoordinates.OrderBy(c => c.X).ToList())
                {
                    if (horizontalGroups.Count == 0 || Math.Abs(coord.X - horizontalGroups.Last().Last().X) > gapThreshold)
                        horizontalGroups.Add(new List<EdgeCoordinate> { coord });
                    else
                        horizontalGroups.Last().Add(coord);
                }

                horizontalGroups = horizontalGroups.Select(g => g.OrderBy(c => c.Y).ToList()).ToList();

                // Each group is reduced to a single edge position, the mean of its coordinates.
                List<double> xEdges = horizontalGroups
                    .Select(group => group.Average(c => c.X))
                    .ToList();

                List<double> yEdges = verticalGroups
                    .Select(group => group.Average(c => c.Y))
                    .ToList();

                xEdges.Sort();
                yEdges.Sort();

                // Keeps the four X edges and three Y edges with the most uniform spacing; with no
                // more candidates than wanted the lists pass through unchanged and the count check
                // below rejects short ones.
                xEdges = FindBestEquallySpacedEdges(xEdges, 4, spacingTolerance: 10);
                yEdges = FindBestEquallySpacedEdges(yEdges, 3, spacingTolerance: 10);

                // Groups more than 10 pixels from every chosen edge are dropped, so the overlay
                // shows only lines that were used.
                horizontalGroups = horizontalGroups
                    .Where(g => xEdges.Any(x => Math.Abs(g.Average(c => c.X) - x) < 10))
                    .ToList();

                verticalGroups = verticalGroups
                    .Where(g => yEdges.Any(y => Math.Abs(g.Average(c => c.Y) - y) < 10))
                    .ToList();

                // The overlay is built before the count check, so a failed result still carries
                // it.
                result.ColoredLinesImage = CreateColoredLinesImage(verticalGroups, horizontalGroups, width, height);

                if (xEdges.Count < 4 || yEdges.Count < 3)
                {
                    throw new Exception("Insufficient edge points for ROI calculation.");
                }

                // Calculate corner positions based on edges
                result.RoiTTopLeft.X = xEdges.First();
                result.RoiTTopLeft.Y = yEdges.First();
                result.RoiTTopRight.X = xEdges.Last();
                result.RoiTTopRight.Y = yEdges.First();
                result.RoiTBottomLeft.X = xEdges.First();
                result.RoiTBottomLeft.Y = yEdges.Last();
                result.RoiTBottomRight.X = xEdges.Last();
                result.RoiTBottomRight.Y = yEdges.First();

                // Calculate pixels per mm: distance between top left and top right roi bars (12mm)
                // and top left roi bar to bottom left roi bar (8mm)

                double topWidthDistance = result.RoiTTopRight.X - result.RoiTTopLeft.X;
                double sideHeightDistance = result.RoiTBottomLeft.Y - result.RoiTTopLeft.Y;

                // Use exact overall fit between the two extreme roi bars for each axis.
                double pixelsPerMmX = topWidthDistance / 12.0;
                // Example: X edges 100, 300, 500, 700 and Y edges 200, 400, 600 give 600/12 = 50
                // and 400/8 = 50 pixels per millimetre.
                double pixelsPerMmY = sideHeightDistance / 8.0;

                // Centres are millimetre offsets from the top-left edge intersection; at 50 px/mm
                // with that corner at (100, 200), H1 at (4, 2) mm lands at (300, 300). T0 and V2
                // share the (6, 4) position.
                result.RoiH1Center = CalculatePosition(4, 2);
                result.RoiH2Center = CalculatePosition(8, 2);
                result.RoiH3Center = CalculatePosition(4, 6);
                result.RoiH4Center = CalculatePosition(8, 6);
                result.RoiV1Center = CalculatePosition(2, 4);
                result.RoiV2Center = CalculatePosition(6, 4);
                result.RoiV3Center = CalculatePosition(10, 4);
                result.RoiT0Center = CalculatePosition(6, 4);
                result.RoiT1Center = CalculatePosition(6, 2);
                result.RoiT2Center = CalculatePosition(2, 6);
                result.RoiT3Center = CalculatePosition(10, 6);
                result.RoiT4Center = CalculatePosition(2, 2);
                result.RoiT5Center = CalculatePosition(10, 2);
                result.RoiT6Center = CalculatePosition(6, 6);

                // Calculate Coordinate for a position
                Coordinate CalculatePosition(double offsetMmX, double offsetMmY)
                {
                    double actualX = result.RoiTTopLeft.X + (offsetMmX * pixelsPerMmX);
                    double actualY = result.RoiTTopLeft.Y + (offsetMmY * pixelsPerMmY);

                    return new Coordinate
                    {
                        X = actualX,
                        Y = actualY
                    };
                }
               

                result.Success = true;
                return result;


            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorReport = ex;
                return result;
            }
        }

        /// <summary>
        /// Gets all combinations of a specific length from a list.
        /// Returns combinations in ascending order of indices to maintain coordinate ordering.
        /// </summary>
        /// <param name="list">The source list to get combinations from</param>
        /// <param name="length">The length of combinations to generate</param>
        /// <returns>Enumerable of combinations, each ordered ascending by indices</returns>
        private static IEnumerable<List<double>> GetCombinations(List<double> list, int length)
        {
            // Indices start at 0..length−1 and advance like an odometer: the rightmost index that
            // can still grow is incremented and every index after it is reset to follow
            // consecutively. Example with 5 items and length 2: (0,1), (0,2), (0,3), (0,4), (1,2)
            // … (3,4). length must not exceed list.Count, since the first combination reads
            // list[length−1]. The list is read lazily, at each yield.
            var indices = Enumerable.Range(0, length).ToArray();
            int n = list.Count;

            List<double> result;
            int i;

            do
            {
                result = indices.Select(i => list[i]).ToList(); // Already in ascending order

                yield return result;

                // When no index can advance, i ends at −1 and the loop stops after the final
                // combination has been yielded.
                for (i = length - 1; i >= 0; i--)
                    if (indices[i] < n - length + i) break;

                if (i >= 0)
                {
                    indices[i]++;
                    for (int j = i + 1; j < length; j++)
                        indices[j] = indices[j - 1] + 1;
                }
            } while (i >= 0);
        }

        /// <summary>
        /// Finds the best subset of edge coordinates that are evenly spaced.
        /// Optimized to find the combination with minimum spacing variance.
        /// </summary>
        /// <param name="edges">List of edge coordinates (not necessarily ordered)</param>
        /// <param name="desiredCount">Number of edges to select</param>
        /// <param name="spacingTolerance">Maximum allowed variance in spacing</param>
        /// <returns>Best evenly spaced subset of edges</returns>
        private static List<double> FindBestEquallySpacedEdges(
            List<double> edges,
            int desiredCount,
            double spacingTolerance)
        {
            if (edges.Count <= desiredCount)
                return edges.ToList(); // Return copy to avoid modifying original

            // The first edges are the fallback when no combination meets the tolerance, so with
            // more candidates than wanted the result still has desiredCount items.
            var bestCombination = edges.Take(desiredCount).ToList();
            double minVariance = double.MaxValue;

            var allCombinations = GetCombinations(edges, desiredCount);

            foreach (var combination in allCombinations)
            {
                var ordered = combination.OrderBy(e => e).ToList(); // Ensure ascending order
                var spacings = new List<double>();

                for (int i = 1; i < ordered.Count; i++)
                    spacings.Add(ordered[i] - ordered[i - 1]);

                double minSpacing = spacings.Min();
                // Combinations whose largest and smallest gaps differ by more than
                // spacingTolerance are skipped; variance ranks the rest. Example: edges 10, 60,
                // 110, 130, 160 with four wanted: 10, 60, 110, 160 has gaps 50, 50, 50 and
                // variance 0, while every set containing 130 has gaps differing by at least 30 and
                // is skipped.
                if (spacings.Max() - minSpacing > spacingTolerance)
                    continue;

                double mean = spacings.Average();
                double variance = spacings.Select(s => (s - mean) * (s - mean)).Average();

                // The strict comparison keeps the earliest of equally good combinations in
                // enumeration order.
                if (variance < minVariance)
                {
                    minVariance = variance;
                    bestCombination = ordered; // This maintains ascending order
                }
            }

            return bestCombination;
        }
        /// <summary>
        /// Removes gradient responses that are weak or not part of a long straight run. A value at
        /// or below 1% of its array's maximum is zeroed. Otherwise the run of above-cutoff values
        /// is measured along the column (stride width) for X derivatives and along flat index order
        /// (stride 1) for Y derivatives, and runs shorter than imageWidth/5 are zeroed; both arrays
        /// use that same minimum. Empty arrays make Max() throw, which SimpleEdgeDetection catches.
        /// </summary>
        private static void FilterSmallLines(int[] xDerivatives, int[] yDerivatives, int width, int height, int imageWidth)
        {
            int totalPixels = width * height;
            int xMax = xDerivatives.Max();
            int yMax = yDerivatives.Max();
            double quickCutoffX = xMax * 0.01;
            double quickCutoffY = yMax * 0.01;
            // Example: a 1600-pixel-wide image needs runs of at least 320.
            int minLength = imageWidth / 5;

            for (int i = 0; i < totalPixels; i++)
            {
                if (xDerivatives[i] > quickCutoffX)
                {
                    int length = 1;
                    int offset = 0;
                    // Both walks start at offset 0, so the starting pixel is counted twice on top
                    // of the initial 1 and an isolated pixel measures 3. Because the arrays change
                    // in place, values already zeroed earlier in the scan stop later walks.
                    while (i - offset * width > 0 && xDerivatives[i - offset * width] > quickCutoffX)
                    {
                        length++;
                        offset++;
                    }

                    offset = 0;
                    while (i + offset * width < totalPixels && xDerivatives[i + offset * width] > quickCutoffX)
                    {
                        length++;
                        offset++;
                    }

                    if (length < minLength)
                    {
                        xDerivatives[i] = 0; // Small horizontal line, not part of ROI border
                    }
                }
                else
                {
                    xDerivatives[i] = 0;
                }

                if (yDerivatives[i] > quickCutoffY)
                {
                    int length = 1;
                    int offset = 0;
                    while (i - offset > 0 && yDerivatives[i - offset] > quickCutoffY)
                    {
                        length++;
                        offset++;
                    }

                    offset = 0;
                    while (i + offset < totalPixels && yDerivatives[i + offset] > quickCutoffY)
                    {
                        length++;
                        offset++;
                    }

                    if (length < minLength)
                    {
                        yDerivatives[i] = 0; // Small vertical line, not part of ROI border
                    }
                }
                else
                {
                    yDerivatives[i] = 0;
                }
            }
        }

        /// <summary>
        /// Draws each group's points into a black RGB buffer of width×height×3 bytes, one colour
        /// per group. The second list's hues start after the first list's count, each list is drawn
        /// only when its static flag is set, and the second list overwrites the first where points
        /// coincide. Points are rounded to the nearest pixel and skipped when they fall outside the
        /// buffer.
        /// </summary>
        private static List<byte> CreateColoredLinesImage(List<List<EdgeCoordinate>> horizontalGroups, List<List<EdgeCoordinate>> verticalGroups, int width, int height)
        {
            var buffer = Enumerable.Repeat((byte)0, width * height * 3).ToList();

            var horizontalColors = GenerateColors(horizontalGroups.Count);
            var verticalColors = GenerateColors(verticalGroups.Count, horizontalGroups.Count);
            if (ShowLineGroupsHorizontal)
            {
                for (int g = 0; g < horizontalGroups.Count; g++)
                {
                    var color = horizontalColors[g];
                    foreach (var coord in horizontalGroups[g])
                    {
                        int x = (int)Math.Round(coord.X);
                        int y = (int)Math.Round(coord.Y);
                        if (x < 0 || x >= width || y < 0 || y >= height)
                            continue;
 
                        int idx = (y * width + x) * 3;
                        buffer[idx] = color.Item1;
                        buffer[idx + 1] = color.Item2;
                        buffer[idx + 2] = color.Item3;
                    }
                }
            }

            if (ShowLineGroupsVertical)
            {
                for (int g = 0; g < verticalGroups.Count; g++)
                {
                    var color = verticalColors[g];
                    foreach (var coord in verticalGroups[g])
                    {
                        int x = (int)Math.Round(coord.X);
                        int y = (int)Math.Round(coord.Y);
                        if (x < 0 || x >= width || y < 0 || y >= height)
                            continue;
                        int idx = (y * width + x) * 3;
                        buffer[idx] = color.Item1;
                        buffer[idx + 1] = color.Item2;
                        buffer[idx + 2] = color.Item3;
                    }
                }
            }

            return buffer;
        }

        /// <summary>
        /// Produces count fully saturated, full-brightness colours with hues spaced
        /// 360/(count+offset+1) degrees apart, starting at offset×step. The extra slot in the
        /// divisor keeps every hue below 360°, which HSV2RGB would map to the same colour as 0°.
        /// Example: count 2 with offset 0 gives hues 0 and 120; count 2 with offset 2 gives 144 and
        /// 216.
        /// </summary>
        internal static List<Tuple<byte, byte, byte>> GenerateColors(int count, int offset = 0)
        {
            List<Tuple<byte, byte, byte>> hsvColors = new List<Tuple<byte, byte, byte>>();
            double s = 1;
            double v = 1;

            var stepSize = 360.0 / (count + offset + 1);
            for (int c = 0; c < count; c++)
            {
                double h = (c + offset) * stepSize;
                var color = HSV2RGB(h, s, v);

                hsvColors.Add(color);
            }

            return hsvColors;
        }

        /// <summary>
        /// Converts a hue in degrees, with saturation and value from 0 to 1, to 8-bit RGB by the
        /// six-sector formula: hi picks the 60° sector, f is the position inside it, and p, q and t
        /// are the low, falling and rising channel levels. Channels are truncated, not rounded.
        /// Example: h = 150 gives sector 2, f = 0.5 and t = (int)127.5 = 127, so (0, 255, 127).
        /// </summary>
        internal static Tuple<byte, byte, byte> HSV2RGB(double h, double s, double v)
        {
            int hi = Convert.ToInt32(Math.Floor(h / 60)) % 6;
            double f = h / 60 - Math.Floor(h / 60);

            v = v * 255;
            int z = (int)(v);
            int p = (int)(v * (1 - s));
            int q = (int)(v * (1 - f * s));
            int t = (int)(v * (1 - (1 - f) * s));

            switch (hi)
            {
                case 0:
                    {
                        return new Tuple<byte, byte, byte>((byte)z, (byte)t, (byte)p);
                    }
                case 1:
                    {
                        return new Tuple<byte, byte, byte>((byte)q, (byte)z, (byte)p);
                    }
                case 2:
                    {
                        return new Tuple<byte, byte, byte>((byte)p, (byte)z, (byte)t);
                    }
                case 3:
                    {
                        return new Tuple<byte, byte, byte>((byte)p, (byte)q, (byte)z);
                    }
                case 4:
                    {
                        return new Tuple<byte, byte, byte>((byte)t, (byte)p, (byte)z);
                    }

                default: {
                        return new Tuple<byte, byte, byte>((byte)z, (byte)p, (byte)q);
                    }
            }
        }
        #endregion

        #region Main Functions

        /// <summary>
        /// Adjusts integration time until the mean of the brightest pixels sits within ±20 counts
        /// of the target, returning 0 on success and 1 otherwise. Each pass either halves the time
        /// on saturation or takes a damped proportional step, then discards one frame; a reading
        /// inside the band is confirmed by a second one. Any exception, such as an empty frame from
        /// MeasureCountsAsync, ends with 1.
        /// </summary>
        public static async Task<int> AutoExpose(SyriTec.CameraContainer camera, IImageAcquisitionStrategy acquisition)
        {
            try
            {
                // A stored time outside 36..1179594, such as 0, is replaced by 1000 before the
                // loop starts.
                int integrationTime = camera.IntegrationTime >= 36 &&
                                      camera.IntegrationTime <= 1179594
                    ? (int)camera.IntegrationTime
                    : 1000;

                await acquisition.SetIntegrationTime(camera, integrationTime);

                // Warm up: discard a frame so exposure settles
                await WarmUpAsync(acquisition);

                // Controller parameters:
                //   Target is 3700 counts at the stored 16-bit level.
                //   Frames at or above the saturation count halve the exposure.
                const double TargetCount  = 3700.0;
                const int ToleranceCounts = 20;
                const int SaturationCount = 4050;
                const int MinIntegrationTime = 36;
                // SDK rejects values above maximum exact multiple of inc_: 1,179,594 µs
                const int SdkMaxIntegrationTime = 1179594;
                const int MaxIter         = 20;

                for (int iteration = 0; iteration < MaxIter; iteration++)
                {
                    // Short settle delay before each measurement — absorbs transient effects
                    // from the last exposure change without amplifying HW state noise
                    int mean = await MeasureCountsAsync(acquisition);

                    // Example: 1000 halves to 500; once the time is 36, halving gives 18, which is
                    // raised back to 36 and triggers the early return of 1.
                    if (mean >= SaturationCount)
                    {
                        // Halve exposure when at or above the saturation threshold.
                        int reducedTime = Math.Max(MinIntegrationTime, integrationTime / 2);
                        if (reducedTime == integrationTime)
                        {
                            // At floor - can't reduce further, we're as good as we can get
                            return 1;
                        }
                        integrationTime = reducedTime;
                        await acquisition.SetIntegrationTime(camera, integrationTime);
                        await WarmUpAsync(acquisition);
                        continue;
                    }

                    // A zero mean would make the ratio below divide by zero, so it is treated as
                    // failure.
                    if (mean <= 0)
                    {
                        return 1;
                    }

                    // Re-measure if in target band, to confirm stability and reject transient noise.
                    if (Math.Abs(mean - TargetCount) <= ToleranceCounts)
                    {
                        int confirmMean = await MeasureCountsAsync(acquisition);
                        if (Math.Abs(confirmMean - TargetCount) <= ToleranceCounts)
                        {
                            return 0;
                        }
                        // A failed confirmation falls through, so the proportional step uses the
                        // newer reading.
                        mean = confirmMean;
                    }

                    // Damped proportional correction: 0.8 * (ratio - 1)
                    double ratio = (double)TargetCount / mean;
                    // Example: mean 1850 gives ratio 2 and multiplier 1.8, so 1000 becomes 1800;
                    // mean 4000 gives ratio 0.925 and multiplier 0.94, so 1000 becomes 940.
                    double multiplier = 1d + 0.8 * (ratio - 1d);

                    int newIntegrationTime = (int)Math.Round(integrationTime * multiplier);

                    newIntegrationTime = Math.Clamp(newIntegrationTime, MinIntegrationTime, SdkMaxIntegrationTime);

                    // When clamping or rounding leaves the time unchanged, the loop ends here and
                    // success needs only a 100-count margin instead of 20.
                    if (newIntegrationTime == integrationTime)
                    {
                        return Math.Abs(mean - TargetCount) > 100 ? 1 : 0;
                    }

                    integrationTime = newIntegrationTime;
                    await acquisition.SetIntegrationTime(camera, integrationTime);
                    await WarmUpAsync(acquisition);
                }

                // After twenty passes without convergence, one more reading decides with the same
                // 100-count margin.
                int finalMean = await MeasureCountsAsync(acquisition);
                return Math.Abs(finalMean - TargetCount) > 100 ? 1 : 0;
            }
            catch (Exception ex)
            {
                return 1;
            }
        }
 

        /// <summary>Discard one frame to let exposure/sensor state settle after a parameter change.</summary>
        internal static async Task WarmUpAsync(IImageAcquisitionStrategy acquisition)
        {
            const int DiscardFrames = 1;
            for (int i = 0; i < DiscardFrames; i++)
            {
                await acquisition.AcquireImageAsync();
            }
        }

        /// <summary>
        /// Short settle delay so the sensor has time to stabilise after a parameter change,
        /// then the mean count of the brightest pixels.
        /// </summary>
        internal static async Task<int> MeasureCountsAsync(IImageAcquisitionStrategy acquisition)
        {
            // Mean of the 10000 highest raw 16-bit words, without bit-depth scaling; frames with
            // no more pixels than that are averaged whole. Example: if the brightest 10000 values
            // sum to 37,000,000 the result is 3700. The frame replaces whatever AlignRois or an
            // earlier call left in _generalImageBuffer.
            const int BrightestPixelCount = 10000;
            await Task.Delay(1000);
            _generalImageBuffer = await acquisition.AcquireImageAsync();
            // An empty frame throws here, which AutoExpose turns into a return value of 1.
            if (_generalImageBuffer == null || _generalImageBuffer.Length == 0)
                throw new Exception("No image data received from camera.");
            int[] data = ConvertToUInt16(_generalImageBuffer);
            if (data.Length <= BrightestPixelCount)
                return data.Length == 0 ? 0 : (int)data.Average();
            Array.Sort(data);
            long s = 0;
            for (int i = data.Length - BrightestPixelCount; i < data.Length; i++) s += data[i];
            return (int)(s / BrightestPixelCount);
        }

        /// <summary>
        /// Acquires one frame, measures the checkerboard tilt and stores it in CorrectionAngle, in
        /// radians, for AlignRois. Returns 1, with a log entry, when no frame arrives or any step
        /// throws, which includes no checkerboard component being large enough. Returns 0
        /// otherwise, even when no bounding box is found and the angle falls back to zero.
        /// </summary>
        public static async Task<int> DetectRotation(SyriTec.CameraContainer camera, IImageAcquisitionStrategy acquisition)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                byte[] buffer = await acquisition.AcquireImageAsync();

                if (buffer == null || buffer.Length == 0)
                {
                    RLog.Error("DetectRotation Error - No image data received from camera.");
                    return 1;
                }

                var angle = GetAlignmentAngle(buffer, camera.CameraWidth, camera.CameraHeight, camera.CameraBitsPerPixel);
                CorrectionAngle = angle.Item2;
                sw.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                RLog.Error("DetectRotation Error - " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Derotates a fresh frame by CorrectionAngle, finds the graticule edges, and writes the
        /// device's scale, ROI sizes and positions, crop margins and measurement area. Returns 0 on
        /// success, 1 without logging when edge detection reports failure, and 1 with a log entry
        /// when an exception is thrown, such as a missing camera or frame. Device fields are only
        /// written when detection succeeds, and device.RoiWidth is used as already set.
        /// </summary>
        public static async Task<int> AlignRois(IdDevice device, IImageAcquisitionStrategy acquisition)
        {
            try
            {
                var buffer = await acquisition.AcquireImageAsync();
                var camera = device.CameraDevice;
                if (camera == null)
                {
                    throw new Exception("Camera device information is missing. Cannot Continue AlignRois.");
                }

                if (buffer == null)
                {
                    throw new Exception("No image data received from camera. Cannot Continue AlignRois.");
                }
                // The raw frame is rotated without bit-depth scaling; depth is applied only to the
                // combined derivative image inside SimpleEdgeDetection.
                _generalImageBuffer = RotateImageBilinear(buffer, camera.CameraWidth, camera.CameraHeight, CorrectionAngle);

                EdgeDetectionResult alignmentCornersResult = SimpleEdgeDetection(
                    ConvertToUInt16(_generalImageBuffer),
                    camera.CameraWidth,
                    camera.CameraHeight,
                    camera.CameraBitsPerPixel);


                if (alignmentCornersResult.Success)
                {
                    // Scale comes from the distance between the outer X edges taken as three
                    // graticule squares. Example: edges 600 pixels apart with a square size of 4
                    // give 600/12 = 50.
                    double PixelsPerMm = (alignmentCornersResult.RoiTTopRight.X - alignmentCornersResult.RoiTTopLeft.X) / (IdDevice.GraticuleSquareSize * 3);
                    device.TransmissionRoiSize = (int)(IdDevice.GraticuleSquareSize * PixelsPerMm) - IdDevice.TransmissionRoiSizeMod;
                    device.RoiHeight = (int)(IdDevice.RoiHeightModifier * PixelsPerMm);

                    var roiTLeftX = alignmentCornersResult.RoiTTopLeft.X;
                    var roiTopLeftY = alignmentCornersResult.RoiTTopLeft.Y;

                    // effectiveWidth holds the vertical span (bottom-left Y minus top-left Y, plus
                    // one) and effectiveHeight the horizontal span; the crop and measurement-area
                    // code below uses them in that sense.
                    var effectiveWidth = (alignmentCornersResult.RoiTBottomLeft.Y - alignmentCornersResult.RoiTTopLeft.Y) + 1;
                    var effectiveHeight = (alignmentCornersResult.RoiTTopRight.X - alignmentCornersResult.RoiTTopLeft.X) + 1;

                    // Calculate dynamic offsets, limited by the image boundary
                    // Top
                    if (alignmentCornersResult.RoiTTopLeft.Y - _maxTopOffset < 0)
                    {
                        // The top margin shrinks to the bar's distance from the image top, since
                        // 207 + (Y − 207) = Y; with top-left Y of 150 the margin becomes 150 and
                        // the top crop 0.
                        _topOffset = _maxTopOffset + ((int)alignmentCornersResult.RoiTTopLeft.Y - _maxTopOffset);
                    }
                    else
                    {
                        _topOffset = _maxTopOffset;
                    }


                    // Bottom
                    if (alignmentCornersResult.RoiTBottomLeft.Y + _maxBottomOffset > camera.CameraHeight)
                    {
                        // Likewise the bottom margin becomes CameraHeight minus the bottom-left Y
                        // when the full margin would pass the last row.
                        _bottomOffset = _maxBottomOffset + (camera.CameraHeight - (int)alignmentCornersResult.RoiTBottomLeft.Y - _maxBottomOffset);
                    }
                    else
                    {
                        _bottomOffset = _maxBottomOffset;
                    }

                    // Left
                    if (alignmentCornersResult.RoiTTopLeft.X - _maxLeftOffset < 0)
                    {
                        // Left and right apply the same rule against column 0 and CameraWidth.
                        _leftOffset = _maxLeftOffset + ((int)alignmentCornersResult.RoiTTopLeft.X - _maxLeftOffset);
                    }
                    else
                    {
                        _leftOffset = _maxLeftOffset;
                    }

                    // Right
                    if (alignmentCornersResult.RoiTTopRight.X + _maxRightOffset > camera.CameraWidth)
                    {
                        _rightOffset = _maxRightOffset + (camera.CameraWidth - (int)alignmentCornersResult.RoiTTopRight.X - _maxRightOffset);
                    }
                    else
                    {
                        _rightOffset = _maxRightOffset;
                    }


                    device.ImageCropData = new int[4];
                    // Each value is how much to remove from that side, rounded away from zero.
                    // Example: height 1000, top-left Y 300, margins 207 and 250 and vertical span
                    // 401 give top 93 and bottom 1000 − (300 + 250 + 401) = 49.
                    device.ImageCropData[0] = (int)Math.Round(roiTopLeftY - _topOffset, 0, MidpointRounding.AwayFromZero); // Top
                    device.ImageCropData[1] = (int)Math.Round((camera.CameraHeight - (roiTopLeftY + _bottomOffset + effectiveWidth)), 0, MidpointRounding.AwayFromZero); // Bottom
                    device.ImageCropData[2] = (int)Math.Round(roiTLeftX - _leftOffset, 0, MidpointRounding.AwayFromZero); // Left
                    device.ImageCropData[3] = (int)Math.Round(camera.CameraWidth - (roiTLeftX + _rightOffset + effectiveHeight), 0, MidpointRounding.AwayFromZero); // Right

                    // Negative crops, which occur when span plus margins exceed the frame, are
                    // clamped to zero.
                    for (int i = 0; i < device.ImageCropData.Length; i++)
                    {
                        if(device.ImageCropData[i] < 0)
                        {
                            device.ImageCropData[i] = 0;
                        }
                    }

                    device.RoiLocations = new RoiLocation[IdDevice.NumberOfIdRoIs];
                    // Horizontal ROIs are placed from their centres: left-anchored ones (H1, H4)
                    // subtract half RoiWidth from X, right-anchored ones (H2, H3) add it, and all
                    // subtract half RoiHeight from Y.
                    device.RoiLocations[(int)RoiDefinitions.H1] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiH1Center.X - (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiH1Center.Y - (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.HorizontalLeftAnchor,
                        SamplingPolarity = RoiSamplingPolarity.BlackToWhite,
                    };
                    device.RoiLocations[(int)RoiDefinitions.H2] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiH2Center.X + (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiH2Center.Y - (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.HorizontalRightAnchor,
                        SamplingPolarity = RoiSamplingPolarity.WhiteToBlack,
                    };
                    device.RoiLocations[(int)RoiDefinitions.H3] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiH3Center.X + (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiH3Center.Y - (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.HorizontalRightAnchor,
                        SamplingPolarity = RoiSamplingPolarity.WhiteToBlack,
                    };
                    device.RoiLocations[(int)RoiDefinitions.H4] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiH4Center.X - (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiH4Center.Y - (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.HorizontalLeftAnchor,
                        SamplingPolarity = RoiSamplingPolarity.BlackToWhite,
                    };
                    // Vertical ROIs swap the offsets: X moves by half RoiHeight and Y by half
                    // RoiWidth, while Width and Height are stored unswapped.
                    device.RoiLocations[(int)RoiDefinitions.V1] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiV1Center.X + (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiV1Center.Y - (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.VerticalRightTopAnchor,
                        SamplingPolarity = RoiSamplingPolarity.BlackToWhite,
                    };
                    device.RoiLocations[(int)RoiDefinitions.V2] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiV2Center.X + (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiV2Center.Y - (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.VerticalRightTopAnchor,
                        SamplingPolarity = RoiSamplingPolarity.WhiteToBlack,
                    };
                    device.RoiLocations[(int)RoiDefinitions.V3] = new RoiLocation
                    {
                        X = (int)Math.Round(alignmentCornersResult.RoiV3Center.X + (double)device.RoiHeight / 2.0, 0, MidpointRounding.AwayFromZero),
                        Y = (int)Math.Round(alignmentCornersResult.RoiV3Center.Y - (double)device.RoiWidth / 2.0, 0, MidpointRounding.AwayFromZero),
                        Width = device.RoiWidth,
                        Height = device.RoiHeight,
                        Orientation = RoiOrientation.VerticalRightTopAnchor,
                        SamplingPolarity = RoiSamplingPolarity.BlackToWhite,
                    };

                    // Each transmission ROI gets an [X, Y] pair for the top-left corner of a
                    // TransmissionRoiSize square centred on its computed centre. Example: centre
                    // (600, 300) with size 80 gives (560, 260).
                    device.TransmissionRoiLocations = new int[IdDevice.NumberOfTransRoIs][];

                    for (int i = 0; i < IdDevice.NumberOfTransRoIs; i++)
                    {
                        device.TransmissionRoiLocations[i] = new int[2];
                    }

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T1][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT1Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T1][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT1Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T2][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT2Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T2][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT2Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T3][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT3Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T3][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT3Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T4][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT4Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T4][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT4Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T5][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT5Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T5][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT5Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T6][(int)TransmissionRoiCoordinateAxis.X] = (int)Math.Round(alignmentCornersResult.RoiT6Center.X - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);
                    device.TransmissionRoiLocations[(int)TransmissionRoiDefinitions.T6][(int)TransmissionRoiCoordinateAxis.Y] = (int)Math.Round(alignmentCornersResult.RoiT6Center.Y - (double)device.TransmissionRoiSize / 2.0, 0, MidpointRounding.AwayFromZero);

                    device.PixelsPerMm = PixelsPerMm;

                    // Measurement area: the top-left bar position, the horizontal span in the
                    // Width slot and the vertical span in the Height slot.
                    device.MeasurementAreaSizeData = new double[4];
                    device.MeasurementAreaSizeData[(int)MeasurementAreaSizeDefinitions.X] = roiTLeftX;
                    device.MeasurementAreaSizeData[(int)MeasurementAreaSizeDefinitions.Y] = roiTopLeftY;
                    device.MeasurementAreaSizeData[(int)MeasurementAreaSizeDefinitions.Width] = effectiveHeight;
                    device.MeasurementAreaSizeData[(int)MeasurementAreaSizeDefinitions.Height] = effectiveWidth;
                    return 0;
                }
                return 1;
            }
            catch (Exception ex)
            {
                RLog.Error("Alignment Error - " + ex.Message);

                return 1;
            }
        }


        /// <summary>
        /// Crops a raw frame by ImageCropOffsets, scales it to 16 bits, and returns it with its new
        /// width and height. Dimensions are recomputed from the same offsets the crop read, so they
        /// match the buffer only if the offsets stay unchanged during the call.
        /// </summary>
        public static (byte[] FrameData, int Width, int Height) CreateCroppedGray16Frame(
            byte[] buffer,
            SyriTec.CameraContainer camera)
        {
            byte[] croppedGray16 = ConvertTo16BitPerPixelWithCrop(
                buffer,
                camera.CameraWidth,
                camera.CameraHeight,
                camera.CameraBitsPerPixel);

            int outWidth = camera.CameraWidth - (ImageCropOffsets[2] + ImageCropOffsets[3]);
            int outHeight = camera.CameraHeight - (ImageCropOffsets[0] + ImageCropOffsets[1]);
            return (croppedGray16, outWidth, outHeight);
        }



        #endregion
    }
}
