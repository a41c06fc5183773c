/*
 * Turns a raw camera frame into optical metrics for an IdDevice. GatherBaseRoiData cuts edge ROIs
 * and transmission ROIs out of the frame and derives ESF, LSF and MTF for each edge ROI. Haze and
 * waviness work from the ESF list, sharpness from the MTF list, and transmission from the raw
 * intensity blocks. Each metric has a tare step that averages several reference results into an
 * array on the device, and a measurement step that takes such a tare array as an argument and
 * compares a new result against it. Per-ROI work runs in Parallel.For, and each iteration writes
 * only the entries at its own index.
 */
using Jalsavo.Sdk.Devices.Id.Models;

namespace Jalsavo.Sdk.Devices.Id.Business;

public static class MetricCalculations
{
    /// <summary>
    /// Reads inputBuffer as a row-major frame with CameraWidth pixels per row. Any exception, such
    /// as an out-of-range copy, returns an empty BaseRoiData instead of propagating. Early returns
    /// leave later parts unfilled: null RoiLocations returns everything empty, a missing
    /// MeasurementAreaSizeData returns right after the square intensity entries are allocated, and
    /// missing TransmissionRoiLocations returns before any intensity data is copied.
    /// </summary>
    public static BaseRoiData GatherBaseRoiData(int[] inputBuffer, IdDevice device)
    {
        try
        {
            var camera = device.CameraDevice!;
            var baseRoiData = new BaseRoiData();
            int roiSize = (int)device.RoiWidth! * (int)device.RoiHeight!;
            int count = IdDevice.NumberOfIdRoIs;


            // Every edge ROI is flattened to RoiWidth*RoiHeight values, one output row after
            // another, whatever its orientation in the frame.
            var roiRawData = new int[count][];
            for (int i = 0; i < count; i++)
            {
                roiRawData[i] = new int[roiSize];
            }

            if (device.RoiLocations == null)
            {
                return baseRoiData;
            }

            // Each iteration only reads the frame and writes its own roiRawData slot, so the ROIs
            // can be cut in parallel.
            Parallel.For(0, IdDevice.NumberOfIdRoIs, roiCount =>
            {
                int count = 0;
                int counter = 0;
                var roiLocation = device.RoiLocations![roiCount];
                switch (roiLocation.Orientation)
                {
                    // Copies RoiHeight frame rows starting at column X. Example: CameraWidth 1000,
                    // X 100, Y 50 and RoiWidth 40 put frame indices 50100..50139 at offset 0 and
                    // 51100..51139 at offset 40.
                    case RoiOrientation.HorizontalLeftAnchor:
                        for (int i = roiLocation.Y; i < roiLocation.Y + device.RoiHeight; i++)
                        {
                            Array.Copy(inputBuffer,
                                    i * camera.CameraWidth + roiLocation.X,
                                    roiRawData[roiCount],
                                    (int)device.RoiWidth! * counter,
                                    (int)device.RoiWidth);
                            counter++;
                        }
                        break;
                    // X marks the right end here, so each copied row starts RoiWidth columns to
                    // its left.
                    case RoiOrientation.HorizontalRightAnchor:
                        for (int i = roiLocation.Y; i < roiLocation.Y + device.RoiHeight; i++)
                        {
                            Array.Copy(inputBuffer,
                                    i * camera.CameraWidth + roiLocation.X - device.RoiWidth,
                                    roiRawData[roiCount],
                                    (int)device.RoiWidth! * counter,
                                    (int)device.RoiWidth);
                            counter++;
                        };

                        break;
                    // Vertical ROIs are transposed: each frame column becomes one output row of
                    // RoiWidth pixels, walking columns leftward from X and reading each one
                    // downward from Y.
                    case RoiOrientation.VerticalRightTopAnchor:
                        for (int j = roiLocation.X; j > roiLocation.X - device.RoiHeight; j--)
                        {
                            for (int i = roiLocation.Y; i < roiLocation.Y + device.RoiWidth; i++)
                            {
                                roiRawData[roiCount][count++] = inputBuffer[i * camera.CameraWidth + j];
                            };
                        };
                        break;
                    // Mirror of the case above: columns run rightward from X and each is read
                    // upward from Y.
                    case RoiOrientation.VerticalLeftBottomAnchor:
                        for (int j = roiLocation.X; j < roiLocation.X + device.RoiHeight; j++)
                        {
                            for (int i = roiLocation.Y; i > roiLocation.Y - device.RoiWidth; i--)
                            {
                                roiRawData[roiCount][count++] = inputBuffer[i * camera.CameraWidth + j];
                            }
                        }
                        break;
                }

                // Reversing the whole flattened array reverses the order of the rows and the
                // pixels within each row.
                if (roiLocation.SamplingPolarity == RoiSamplingPolarity.WhiteToBlack)
                {
                    Array.Reverse(roiRawData[roiCount]);
                }
            });

            // The result lists are filled on this thread first, so the parallel loop below only
            // replaces the entry at its own index.
            for (int i = 0; i < IdDevice.NumberOfIdRoIs; i++)
            {
                baseRoiData.RoiEsfDataList.Add(new RoiEsfData(
                    (int)device.RoiWidth,
                    (int)device.RoiHeight
                ));

                baseRoiData.RoiLsfDataList.Add(new RoiLsfData());

                baseRoiData.RoiMtfDataList.Add(new RoiMtfData());
            }

            // LSF is derived from the ESF just stored and MTF from that LSF, so the three steps
            // must stay in this order for each ROI.
            Parallel.For(0, IdDevice.NumberOfIdRoIs, roiCount =>
            {
                baseRoiData.RoiEsfDataList[roiCount].Data = MathCalculations.CalculateEsf(
                     roiRawData[roiCount],
                     (int)device.RoiWidth!,
                     (int)device.RoiHeight!
                );
                baseRoiData.RoiLsfDataList[roiCount] = MathCalculations.CalculateLsf(
                    baseRoiData.RoiEsfDataList[roiCount]
                );
                baseRoiData.RoiMtfDataList[roiCount] = MathCalculations.CalculateMtf(
                    baseRoiData.RoiLsfDataList[roiCount]
                );
            });

            // All transmission ROIs but the last are squares of TransmissionRoiSize; the last slot
            // is sized from the measurement area below.
            for (int i = 0; i < IdDevice.NumberOfTransRoIs - 1; i++)
            {
                baseRoiData.RoiIntensityDataList.Add(new RoiIntensityData(
                    device.TransmissionRoiSize,
                    device.TransmissionRoiSize
                ));
            }

            if (device.MeasurementAreaSizeData == null)
            {
                return baseRoiData;
            }

            // MeasurementAreaSizeData is read as [x, y, width, height]; entries 2 and 3 size the
            // last intensity block.
            baseRoiData.RoiIntensityDataList.Add(new RoiIntensityData(
                (int)device.MeasurementAreaSizeData[2],
                (int)device.MeasurementAreaSizeData[3]
            ));

            if (device.TransmissionRoiLocations == null)
            {
                return baseRoiData;
            }

            Parallel.For(0, IdDevice.NumberOfTransRoIs, roiCount =>
            {
                int count = 0;
                // A square ROI takes its top-left corner as [x, y] from TransmissionRoiLocations
                // and copies TransmissionRoiSize rows of that width.
                if (roiCount != IdDevice.NumberOfTransRoIs - 1)
                {
                    for (int i = device.TransmissionRoiLocations[roiCount][1]; i < device.TransmissionRoiLocations[roiCount][1] + device.TransmissionRoiSize;
                    i++)
                    {
                        Array.Copy(inputBuffer,
                                i * camera.CameraWidth + device.TransmissionRoiLocations[roiCount][0],
                                baseRoiData.RoiIntensityDataList[roiCount].Data,
                                device.TransmissionRoiSize * count,
                                device.TransmissionRoiSize);
                        count++;
                    }
                    return;
                }

                // The last ROI ignores TransmissionRoiLocations and copies the measurement-area
                // rectangle row by row.
                var measureX = (int)device.MeasurementAreaSizeData[0];
                var measureY = (int)device.MeasurementAreaSizeData[1];
                var measureWidth = (int)device.MeasurementAreaSizeData[2];
                var measureHeight = (int)device.MeasurementAreaSizeData[3];
                for (int i = measureY; i < measureY + measureHeight; i++)
                {
                    Array.Copy(inputBuffer,
                                i * camera.CameraWidth + measureX,
                                baseRoiData.RoiIntensityDataList[roiCount].Data,
                                measureWidth * count,
                                measureWidth);
                    count++;
                }

            });

            return baseRoiData;
        }
        catch (Exception)
        {
			return new BaseRoiData();
		}

    }

    /// <summary>
    /// Overload that reads the ROI layout and scale from the device.
    /// </summary>
    public static List<(RectD inner, RectD outer)> GetHazeRoiOverlayBounds(IdDevice device)
    {
        return GetHazeRoiOverlayBounds(
            roiLocations: device.RoiLocations,
            roiWidth: device.RoiWidth,
            roiHeight: device.RoiHeight,
            pixelsPerMm: device.PixelsPerMm);
    }

    /// <summary>
    /// Returns, for each edge ROI, the two pixel bands that CalculateHazeData averages: bands 0.25
    /// mm wide, 0.18 mm to either side of the ROI centre. Example, HorizontalLeftAnchor with
    /// pixelsPerMm 40, x 100 and roiWidth 60: internalWidth 10, gap 7 and halfW 30 put inner at 138
    /// and outer at 113, each 10 wide and rh tall. Vertical orientations swap the rectangle's width
    /// and height. Null locations give an empty list; otherwise at least NumberOfIdRoIs entries are
    /// needed.
    /// </summary>
    public static List<(RectD inner, RectD outer)> GetHazeRoiOverlayBounds(
        RoiLocation[]? roiLocations,
        int roiWidth,
        int roiHeight,
        double pixelsPerMm)
    {
        var results = new List<(RectD inner, RectD outer)>();

        int internalWidth = (int)(pixelsPerMm * 0.25);
        int gap = (int)(pixelsPerMm * 0.18);

        if (roiLocations == null)
        {
            return results;
        }

        for (int roiCount = 0; roiCount < IdDevice.NumberOfIdRoIs; roiCount++)
        {
            var roiLocation = roiLocations[roiCount];
            int x = roiLocation.X;
            int y = roiLocation.Y;
            var orientation = roiLocation.Orientation;

            int rw = roiWidth;
            int rh = roiHeight;
            int halfW = rw / 2;

            RectD outerRect;
            RectD innerRect;

            switch (orientation)
            {
                case RoiOrientation.HorizontalLeftAnchor:
                    innerRect = new RectD(x + halfW + gap + 1, y, internalWidth, rh);
                    outerRect = new RectD(x + halfW - gap - internalWidth, y, internalWidth, rh);
                    break;
                case RoiOrientation.HorizontalRightAnchor:
                    innerRect = new RectD(x - halfW - gap - internalWidth + 1, y, internalWidth, rh);
                    outerRect = new RectD(x - halfW + gap + 1, y, internalWidth, rh);
                    break;
                case RoiOrientation.VerticalRightTopAnchor:
                    innerRect = new RectD(x - rh + 1, y + halfW + gap + 1, rh, internalWidth);
                    outerRect = new RectD(x - rh + 1, y + halfW - gap - internalWidth, rh, internalWidth);
                    break;
                case RoiOrientation.VerticalLeftBottomAnchor:
                    innerRect = new RectD(x, y - halfW - gap - internalWidth + 1, rh, internalWidth);
                    outerRect = new RectD(x, y - halfW + gap + 1, rh, internalWidth);
                    break;
                // Any other orientation is laid out like HorizontalLeftAnchor.
                default:
                    innerRect = new RectD(x + halfW + gap + 1, y, internalWidth, rh);
                    outerRect = new RectD(x + halfW - gap - internalWidth, y, internalWidth, rh);
                    break;
            }

            results.Add((innerRect, outerRect));
        }

        return results;
    }

    /// <summary>
    /// Compares two bands of each ESF row, using the band widths and gaps of
    /// GetHazeRoiOverlayBounds. Each row gives (R - L) / (R + L) from the right and left band
    /// means, and the ROI value is the mean of these over all rows. Example: R 200 and L 50 give
    /// 150 / 250 = 0.6.
    /// </summary>
    public static HazeResult CalculateHazeData(
        List<RoiEsfData> roiEsfDataList,
        IdDevice device
    )
    {
        var result = new HazeResult(IdDevice.NumberOfIdRoIs);

        var roiData = new double[IdDevice.NumberOfIdRoIs][][];

        // Copies the rectangular ESF array, indexed [row, column], into jagged rows.
        for (int roiCount = 0; roiCount < IdDevice.NumberOfIdRoIs; roiCount++)
        {
            roiData[roiCount] = new double[(int)device.RoiHeight!][];

            for (int i = 0; i < device.RoiHeight; i++)
            {
                roiData[roiCount][i] = new double[(int)device.RoiWidth!];

                for (int j = 0; j < device.RoiWidth; j++)
                {
                    roiData[roiCount][i][j] = roiEsfDataList[roiCount].Data[i, j];
                }
            }
        }

        int haze_roi_width = (int)(device.PixelsPerMm! * 0.25);
        double[][][] haze_left = new double[IdDevice.NumberOfIdRoIs][][];
        double[][][] haze_right = new double[IdDevice.NumberOfIdRoIs][][];

        for (int roiCount = 0; roiCount < IdDevice.NumberOfIdRoIs; roiCount++)
        {
            haze_right[roiCount] = new double[(int)device.RoiHeight!][];
            haze_left[roiCount] = new double[(int)device.RoiHeight!][];

            var mid_roi_width = (int)device.RoiWidth! / 2;
            var end_prog_width = mid_roi_width + (int)(device.PixelsPerMm! * 0.180);
            var end_retro_width = mid_roi_width - (int)(device.PixelsPerMm! * 0.180);

            for (int y = 0; y < device.RoiHeight; y++)
            {
                // Band arrays are fixed at haze_roi_width; if a band runs past the ROI edge, its
                // unfilled entries stay 0 and still count in Average.
                haze_right[roiCount][y] = new double[haze_roi_width];
                haze_left[roiCount][y] = new double[haze_roi_width];

                int hazecountForward = 0;
                int hazecountBackward = 0;

                for (int x = 0; x < device.RoiWidth; x++)
                {
                    // The right band takes columns end_prog_width+1 through
                    // end_prog_width+haze_roi_width; the left band takes the haze_roi_width
                    // columns just before end_retro_width.
                    if (x > end_prog_width && x <= end_prog_width + haze_roi_width)
                    {
                        haze_right[roiCount][y][hazecountForward] = roiData[roiCount][y][x];
                        hazecountForward++;
                    }
                    if (x < end_retro_width && x >= end_retro_width - haze_roi_width)
                    {
                        haze_left[roiCount][y][hazecountBackward] = roiData[roiCount][y][x];
                        hazecountBackward++;
                    }
                }
            }
        }

        for (int roiCount = 0; roiCount < IdDevice.NumberOfIdRoIs; roiCount++)
        {
            for (int i = 0; i < device.RoiHeight; i++)
            {
                result.Data[roiCount] += (haze_right[roiCount][i].Average()
                    - haze_left[roiCount][i].Average())
                    / (haze_right[roiCount][i].Average()
                    + haze_left[roiCount][i].Average());
            }
            result.Data[roiCount] /= device.RoiHeight;
        }

        return result;
    }

    /// <summary>
    /// Averages each ROI's haze value over the reference results and stores the result as
    /// RoiHazeTareData; an empty list makes every entry 0/0, which is NaN.
    /// </summary>
    public static void CalculateHazeTareData(
        IdDevice device,
        List<HazeResult> hazeResults
    )
    {
        int roiCount = IdDevice.NumberOfIdRoIs;
        double[] tareData = new double[roiCount];

        foreach (var result in hazeResults)
        {
            for (int i = 0; i < roiCount; i++)
            {
                tareData[i] += result.Data[i];
            }
        }

        for (int i = 0; i < roiCount; i++)
        {
            tareData[i] /= hazeResults.Count;
        }

        device.RoiHazeTareData = tareData;
    }

    /// <summary>
    /// Scales each ROI's haze so the tare maps to 100 and takes 100 minus that as the uncorrected
    /// value. Example: tare 0.8 and sample 0.6 give 75, so 25 uncorrected. With at least two
    /// AstmCorrectionPoints, Values is then mapped through them; otherwise it copies the
    /// uncorrected values.
    /// </summary>
    public static HazeResult CalculateHazeMeasurement(List<RoiEsfData> raRoiEsfDataList, double[] roiHazeTareData, IdDevice device)
    {
        var hazeResult = CalculateHazeData(raRoiEsfDataList, device);

        for (int roiCount = 0; roiCount < IdDevice.NumberOfIdRoIs; roiCount++)
        {
            hazeResult.Data[roiCount] *= 100.0 / roiHazeTareData[roiCount];
            hazeResult.UncorrectedValues[roiCount] = 100.0 - hazeResult.Data[roiCount];
        }

        if (device.AstmCorrectionPoints == null || device.AstmCorrectionPoints.Length < 2)
        {
            Array.Copy(hazeResult.UncorrectedValues, hazeResult.Values, hazeResult.Values.Length);
            return hazeResult;
        }

        // Each point is read as [output, raw]: index 1 is compared with the uncorrected value and
        // index 0 gives the result, so the search below needs points sorted by index 1.
        double[][] points = device.AstmCorrectionPoints;
        int pointCount = points.Length;

        Parallel.For(0, IdDevice.NumberOfIdRoIs, roiCount =>
        {
            double raw = hazeResult.UncorrectedValues[roiCount];

            // index of first point with raw <= points[i][1], or -1 if none
            int idx = -1;
            for (int i = 0; i < pointCount; i++)
            {
                if (raw <= points[i][1])
                {
                    idx = i;
                    break;
                }
            }

            int iMin;
            int iMax;

            // Picks the segment to interpolate on; below the first point or above the last, the
            // first or last segment is extended. Example: points [0,0], [10,20], [30,50] and raw
            // 25 give idx 2, the segment from point 1 to point 2, t = 5/30 and about 13.33; raw 60
            // gives idx -1, the same segment and about 36.67.
            if (idx == 0)
            {
                iMin = 0;
                iMax = 1;
            }
            else if (idx == -1)
            {
                iMin = pointCount - 2;
                iMax = pointCount - 1;
            }
            else
            {
                iMin = idx - 1;
                iMax = idx;
            }

            double x0 = points[iMin][1];
            double x1 = points[iMax][1];
            double y0 = points[iMin][0];
            double y1 = points[iMax][0];

            double deltaX = x1 - x0;
            // Two points with the same raw value would divide by zero, so the lower point's output
            // is used directly.
            if (Math.Abs(deltaX) < double.Epsilon)
            {
                hazeResult.Values[roiCount] = y0;
                return;
            }

            double t = (raw - x0) / deltaX;
            hazeResult.Values[roiCount] = y0 + (y1 - y0) * t;
        });

        return hazeResult;
    }

    /// <summary>
    /// Data holds the same array references as the input list; nothing is copied.
    /// </summary>
    public static TransmissionResult CalculateTransmissionData(List<RoiIntensityData> roiIntensityDataList)
    {
        return new TransmissionResult(roiIntensityDataList.Count)
        {
            Data = roiIntensityDataList.Select(e => e.Data).ToArray(),
        };
    }

    /// <summary>
    /// Turns each ROI's mean intensity, averaged over the reference results, into a dark-corrected
    /// rate (mean - DarkValue) / IntegrationTime. Example: mean 1200, DarkValue 200 and
    /// IntegrationTime 50 give 20. An empty list returns and leaves RoiTransmissionTareData as it
    /// was.
    /// </summary>
    public static void CalculateTransmissionTareData(
        IdDevice device,
        List<TransmissionResult> transmissionResults
    )
    {
        var camera = device.CameraDevice;

        if (transmissionResults.Count == 0)
        {
            return;
        }

        int roiCount = IdDevice.NumberOfTransRoIs;
        double[] tareData = new double[roiCount];

        for (int roi = 0; roi < roiCount; roi++)
        {
            double sum = transmissionResults.Average(result => result.Data[roi].Average());
            tareData[roi] = (sum - device.DarkValue) / camera.IntegrationTime;
        }
        device.RoiTransmissionTareData = tareData;
    }

    /// <summary>
    /// Computes the same dark-corrected rate for the sample as a percentage of the tare rate;
    /// against a tare of 20, a rate of 15 gives 75. roiTareData needs one entry per intensity
    /// block.
    /// </summary>
    public static TransmissionResult CalculateTransmissionMeasurement(List<RoiIntensityData> roiIntensityDataList, double[] roiTareData, IdDevice device)
    {
        var camera = device.CameraDevice!;
        var transmissionResult = CalculateTransmissionData(roiIntensityDataList);

        int roiCount = roiIntensityDataList.Count;
        Parallel.For(0, roiCount, roiCount =>
        {
            transmissionResult.Values[roiCount] = (transmissionResult.Data[roiCount].Average()
                - device.DarkValue) / camera.IntegrationTime
                / roiTareData[roiCount] * 100;
        });

        return transmissionResult;
    }

    public static double CalculateTotalTransmission(double inputVt, double inputDt)
    {
        return inputVt + inputDt;
    }

    public static double CalculateDiffuseTransmission(double inputH)
    {
        return 0.1317 * inputH;
    }

    /// <summary>
    /// Inputs below 1 return 0, which also keeps Math.Log away from zero and negative arguments;
    /// otherwise the natural log is mapped linearly, so 1 gives 4.107 and e gives about 24.904.
    /// </summary>
    public static double Convert_Sharpness_To_Clarity(double input)
    {
        if (input < 1)
        {
            return 0;
        }
        var value = Math.Log(input);
        return 20.797 * value + 4.107;
    }

    /// <summary>
    /// Pairs each ROI's MTF curve with x values from CalculateMtfXValues and keeps the index range
    /// that FilterArrayByRange returns for the window 5 to 10. Data keeps a reference to the input
    /// MTF array.
    /// </summary>
    public static SharpnessResult CalculateSharpnessData(List<RoiMtfData> roiMtfDataList, double pixelsPerMm)
    {
        int roiCount = roiMtfDataList.Count;

        var sharpnessResults = new SharpnessResult(roiCount);

        Parallel.For(0, roiCount, roiCount =>
        {
            double[] data = roiMtfDataList[roiCount].Data;

            sharpnessResults.XValues[roiCount] = MathCalculations.CalculateMtfXValues(data, pixelsPerMm);
            sharpnessResults.Data[roiCount] = data;

            var filterResult = MathCalculations.FilterArrayByRange(sharpnessResults.XValues[roiCount], 5, 10);
            sharpnessResults.LowerBoundIndices[roiCount] = filterResult.Item1;
            sharpnessResults.UpperBoundIndices[roiCount] = filterResult.Item2;
        });

        return sharpnessResults;
    }

    /// <summary>
    /// Works as CalculateSharpnessData, except that the curve first goes through
    /// InterpolateRisingRunsUntilLower and is written back into roiMtfDataList, so holders of that
    /// list see the changed curve afterwards.
    /// </summary>
    public static SharpnessResult CalculateNewMetricData(List<RoiMtfData> roiMtfDataList, double pixelsPerMm)
    {
        int roiCount = roiMtfDataList.Count;

        var sharpnessResults = new SharpnessResult(roiCount);

        Parallel.For(0, roiCount, roiCount =>
        {
            double[] data = MathCalculations.InterpolateRisingRunsUntilLower(roiMtfDataList[roiCount].Data);
            sharpnessResults.Data[roiCount] = data;
            roiMtfDataList[roiCount].Data = data;
            sharpnessResults.XValues[roiCount] = MathCalculations.CalculateMtfXValues(data, pixelsPerMm);

            var filterResult = MathCalculations.FilterArrayByRange(sharpnessResults.XValues[roiCount], 5, 10);
            sharpnessResults.LowerBoundIndices[roiCount] = filterResult.Item1;
            sharpnessResults.UpperBoundIndices[roiCount] = filterResult.Item2;
        });

        return sharpnessResults;
    }

    /// <summary>
    /// Averages the MTF curves point by point over the reference results into RoiSharpnessTareData.
    /// The list must not be empty, since its first result sets the curve length, and every curve
    /// needs at least that many points.
    /// </summary>
    public static void CalculateSharpnessTareData(IdDevice device, List<SharpnessResult> sharpnessResults)
    {
        int roiCount = IdDevice.NumberOfIdRoIs;

        int valueCount = sharpnessResults[0].Data[0].Length;

        double[][] tareData = new double[roiCount][];
        for (int i = 0; i < roiCount; i++)
        {
            tareData[i] = new double[valueCount];
        }

        foreach (var result in sharpnessResults)
        {
            for (int i = 0; i < roiCount; i++)
            {
                for (int j = 0; j < valueCount; j++)
                {
                    tareData[i][j] += result.Data[i][j];
                }
            }
        }

        for (int i = 0; i < roiCount; i++)
        {
            for (int j = 0; j < valueCount; j++)
            {
                tareData[i][j] /= sharpnessResults.Count;
            }
        }

        device.RoiSharpnessTareData = tareData;
    }

    /// <summary>
    /// Loss at each point is 1 - sample/tare; its mean over [LowerBoundIndices, UpperBoundIndices)
    /// becomes 100 minus that percentage, clamped to 0..100. Example: sample 0.45 against tare 0.5
    /// at every point gives loss 0.1 and value 90. An empty range gives 0/0, and that NaN passes
    /// both clamps unchanged.
    /// </summary>
    public static SharpnessResult CalculateSharpnessMeasurement(List<RoiMtfData> roiMtfDataList, double[][] roiTareData, double pixelsPerMm)
    {
        var sharpnessResult = CalculateSharpnessData(roiMtfDataList, pixelsPerMm);

        int roiCount = roiMtfDataList.Count;

        Parallel.For(0, roiCount, roiCount =>
        {
            var array = new double[sharpnessResult.Data[roiCount].Length];

            for (int i = 0; i < sharpnessResult.Data[roiCount].Length; i++)
            {
                array.SetValue(1 - (sharpnessResult.Data[roiCount][i] / (roiTareData[roiCount][i])), i);
            }

            double tempSum = 0;

            for (int i = sharpnessResult.LowerBoundIndices[roiCount]; i < sharpnessResult.UpperBoundIndices[roiCount]; i++)
            {
                tempSum += array[i];
            }

            double tempMtf = 100 - (100 * (tempSum / (sharpnessResult.UpperBoundIndices[roiCount] - sharpnessResult.LowerBoundIndices[roiCount])));

            if (tempMtf < 0)
            {
                tempMtf = 0;
            }

            if (tempMtf > 100)
            {
                tempMtf = 100;
            }

            sharpnessResult.Values[roiCount] = tempMtf;
        });

        return sharpnessResult;
    }

    /// <summary>
    /// The first pass fills positions from CalculateMaxGradientPosition for each ESF; the second
    /// replaces outliers.
    /// </summary>
    public static WavinessResult CalculateWavinessData(List<RoiEsfData> roiEsfDataList)
    {
        int roiCount = roiEsfDataList.Count;

        var wavinessResult = new WavinessResult(roiCount);

        Parallel.For(0, roiCount, roiCount =>
        {
            wavinessResult.RoiMaxGradientData[roiCount] = MathCalculations.CalculateMaxGradientPosition(
                roiEsfDataList[roiCount].Data,
                roiEsfDataList[roiCount].RoiWidth,
                roiEsfDataList[roiCount].RoiHeight
            );
        });

        Parallel.For(0, roiCount, roiCount =>
        {
            // The mean is taken once before any replacement, so replaced values don't shift the
            // limits. Example: mean 120 replaces 175 with 120 but keeps 170, since the test is
            // strict.
            double mean = wavinessResult.RoiMaxGradientData[roiCount].Average();
            for (int i = 0; i < wavinessResult.RoiMaxGradientData[roiCount].Length; i++)
            {
                if (wavinessResult.RoiMaxGradientData[roiCount][i] > mean + 50 ||
                    wavinessResult.RoiMaxGradientData[roiCount][i] < mean - 50)
                {
                    wavinessResult.RoiMaxGradientData[roiCount][i] = mean;
                }
            }
        });

        return wavinessResult;
    }

    /// <summary>
    /// Averages the gradient positions point by point over the reference results into
    /// RoiWavinessTareData; as with sharpness, the list must not be empty and its first result sets
    /// the length.
    /// </summary>
    public static void CalculateWavinessTareData(IdDevice device, List<WavinessResult> wavinessResults)
    {
        int roiCount = IdDevice.NumberOfIdRoIs;

        int valueCount = wavinessResults[0].RoiMaxGradientData[0].Length;

        double[][] tareData = new double[roiCount][];
        for (int i = 0; i < roiCount; i++)
        {
            tareData[i] = new double[valueCount];
        }

        foreach (var result in wavinessResults)
        {
            for (int i = 0; i < roiCount; i++)
            {
                for (int j = 0; j < valueCount; j++)
                {
                    tareData[i][j] += result.RoiMaxGradientData[i][j];
                }
            }
        }

        for (int i = 0; i < roiCount; i++)
        {
            for (int j = 0; j < valueCount; j++)
            {
                tareData[i][j] /= wavinessResults.Count;
            }
        }

        device.RoiWavinessTareData = tareData;
    }

    /// <summary>
    /// Takes the absolute difference between the standard deviation of the sample's positions and
    /// that of the averaged tare positions, then converts it from pixels to millimetres and
    /// multiplies by 1000. Example: 3.0 and 1.0 at 40 pixels per mm give 2 / 40 * 1000 = 50.
    /// </summary>
    public static WavinessResult CalculateWavinessMeasurement(List<RoiEsfData> roiEsfDataLast, double[][] roiTareData, double pixelsPerMilliMeter)
    {
        var wavinessResult = CalculateWavinessData(roiEsfDataLast);

        int roiCount = roiEsfDataLast.Count;

        Parallel.For(0, roiCount, roiCount =>
        {
            double sampleStdDev = MathCalculations.StdDev(wavinessResult.RoiMaxGradientData[roiCount]);
            double tareStdDev = MathCalculations.StdDev(roiTareData[roiCount]);

            double diff = Math.Abs(sampleStdDev - tareStdDev);

            wavinessResult.Values[roiCount] = diff / pixelsPerMilliMeter * 1000;
        });

        return wavinessResult;
    }
}
