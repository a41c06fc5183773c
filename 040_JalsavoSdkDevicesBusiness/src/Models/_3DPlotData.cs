/*
 * Mutable holder for a grid of float heights plus its size, value range, pixel spacing and type
 * codes. All fields are public, and the constructor keeps the caller's array itself, not a copy.
 */
namespace Jalsavo.Sdk.Devices.Business.Models
{
    public class _3DPlotData
    {
        public bool CropOccured = false;
        public int Columns;
        public int Rows;
        public float[] HeightData;
        public int NumericType;
        public float DataUnit;

        public int AlgoType;
        public double MinValue;
        public double MaxValue;

        public double PixelSizeX;
        public double PixelSizeY;

        public _3DPlotData(float[] heightData)
        {
            this.HeightData = heightData;
        }
    }
}
