namespace Jalsavo.Sdk.Devices.Id.Models
{
    /// <summary>
    /// Haze per ROI: Data holds the raw sums, UncorrectedValues and Values the results before and
    /// after the ASTM correction.
    /// </summary>
    public class HazeResult
    {
        public HazeResult(int roiCount)
        {
            Data = new double[roiCount];
            UncorrectedValues = new double[roiCount];
            Values = new double[roiCount];
        }

        public double[] Data { get; set; }
        public double[] UncorrectedValues { get; set; }
        public double[] Values { get; set; }
    }

    /// <summary>
    /// Sharpness per ROI: the MTF curve, its x values and the index range the value is taken over.
    /// </summary>
    public class SharpnessResult
    {
        public SharpnessResult(int roiCount)
        {
            Data = new double[roiCount][];
            XValues = new double[roiCount][];
            LowerBoundIndices = new int[roiCount];
            UpperBoundIndices = new int[roiCount];
            Values = new double[roiCount];
        }

        public double[][] Data { get; set; }
        public double[][] XValues { get; set; }
        public int[] LowerBoundIndices { get; set; }
        public int[] UpperBoundIndices { get; set; }
        public double[] Values { get; set; }
    }

    /// <summary>
    /// Transmission per ROI: the raw pixel values and the result.
    /// </summary>
    public class TransmissionResult
    {
        public TransmissionResult(int roiCount)
        {
            Data = new int[roiCount][];
            Values = new double[roiCount];
        }

        public int[][] Data { get; set; }
        public double[] Values { get; set; }
    }

    /// <summary>
    /// Waviness per ROI: the edge position of each pixel row and the result.
    /// </summary>
    public class WavinessResult
    {
        public WavinessResult(int roiCount)
        {
            RoiMaxGradientData = new double[roiCount][];
            Values = new double[roiCount];
        }

        public double[][] RoiMaxGradientData { get; set; }
        public double[] Values { get; set; }
    }
}
