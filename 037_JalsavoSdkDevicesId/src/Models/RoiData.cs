using System.Collections.Generic;

namespace Jalsavo.Sdk.Devices.Id.Models
{
    /// <summary>
    /// Where an ID ROI sits in the image and how it is sampled.
    /// </summary>
    public class RoiLocation
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public RoiOrientation Orientation { get; set; }
        public RoiSamplingPolarity SamplingPolarity { get; set; }

        /// <summary>
        /// The location as one stored row: X, Y, width, height, orientation, polarity.
        /// </summary>
        public int[] ToRow() => [X, Y, Width, Height, (int)Orientation, (int)SamplingPolarity];
    }

    /// <summary>
    /// The per-ROI data gathered from one image.
    /// </summary>
    public class BaseRoiData
    {
        public List<RoiEsfData> RoiEsfDataList { get; } = new();
        public List<RoiLsfData> RoiLsfDataList { get; } = new();
        public List<RoiMtfData> RoiMtfDataList { get; } = new();
        public List<RoiIntensityData> RoiIntensityDataList { get; } = new();
    }

    /// <summary>
    /// Edge spread function of one ROI, one row per pixel row: Data[y, x].
    /// </summary>
    public class RoiEsfData
    {
        public RoiEsfData(int roiWidth, int roiHeight)
        {
            RoiWidth = roiWidth;
            RoiHeight = roiHeight;
            Data = new double[roiHeight, roiWidth];
        }

        public int RoiWidth { get; }
        public int RoiHeight { get; }
        public double[,] Data { get; set; }
    }

    /// <summary>
    /// Line spread function of one ROI.
    /// </summary>
    public class RoiLsfData
    {
        public double[] Data { get; set; }
    }

    /// <summary>
    /// Modulation transfer function of one ROI.
    /// </summary>
    public class RoiMtfData
    {
        public double[] Data { get; set; }
    }

    /// <summary>
    /// The raw pixel values of one transmission ROI, row after row.
    /// </summary>
    public class RoiIntensityData
    {
        public RoiIntensityData(int width, int height)
        {
            Data = new int[width * height];
        }

        public int[] Data { get; set; }
    }

    /// <summary>
    /// A raw ID value paired with its ASTM reference value.
    /// </summary>
    public class LinearizationPoint
    {
        public double? AstmValue { get; set; }
        public double? RawIdValue { get; set; }
    }
}
