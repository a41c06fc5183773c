/*
 * Holds one edge-detection pass's output: derivative and coloured-line image bytes, per-axis
 * derivatives, region corner and centre coordinates, plus a success flag and the captured
 * exception.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Sdk.Devices.Id.Models
{
    public struct EdgeDetectionResult
    {
        /// <summary>
        /// Copying this struct copies the list references, so copies share and can modify the same
        /// lists.
        /// </summary>
        public List<byte> Derivatives;
        public List<byte> ColoredLinesImage;
        public List<int> XDerivatives;
        public List<int> YDerivatives;
        public Coordinate RoiTTopLeft;
        public Coordinate RoiTTopRight;
        public Coordinate RoiTBottomLeft;
        public Coordinate RoiTBottomRight;
        public Coordinate RoiH1Center;
        public Coordinate RoiH2Center;
        public Coordinate RoiH3Center;
        public Coordinate RoiH4Center;
        public Coordinate RoiV1Center;
        public Coordinate RoiV2Center;
        public Coordinate RoiV3Center;
        public Coordinate RoiT0Center;
        public Coordinate RoiT1Center;
        public Coordinate RoiT2Center;
        public Coordinate RoiT3Center;
        public Coordinate RoiT4Center;
        public Coordinate RoiT5Center;
        public Coordinate RoiT6Center;
        /// <summary>
        /// Success and ErrorReport together report the outcome; ErrorReport holds the exception.
        /// </summary>
        public bool Success;
        public Exception ErrorReport;
    }
}
