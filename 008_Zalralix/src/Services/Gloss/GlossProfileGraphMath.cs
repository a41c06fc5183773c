/*
 * Turns a row-major heightmap grid into one-dimensional height profiles for graphing. A straight
 * horizontal or vertical cut can be taken through an indicator point, or any segment can be
 * sampled with bilinear interpolation. Both methods return an empty list when the grid is missing,
 * undersized or has no positive height. Heights are scaled so the grid maximum maps to the
 * optional modifier and clipped to the optional axisMax.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services.Gloss
{
    internal static class GlossProfileGraphMath
    {
        public static List<GraphCoord> Render2DGlossGraphFrom3DGraph(
            GlossPlot3DData plotData3D,
            bool orientation,
            GlossPoint2d centerOfMass,
            GlossPoint2d indicatorCenter,
            double? axisMax = null,
            double? modifier = null)
        {
            List<GraphCoord> graph = new List<GraphCoord>();
            double scaleFactor = 1;

            if (plotData3D == null)
                return graph;
            // HeightData is indexed as row * Columns + column, so a shorter array would overrun
            // during sampling.
            if (plotData3D.Columns < 1 || plotData3D.Rows < 1 || plotData3D.HeightData.Length < plotData3D.Columns * plotData3D.Rows)
                return graph;

            float maxValue = plotData3D.HeightData.Max();
            // A non-positive maximum yields an empty graph, which also keeps the division below
            // away from zero.
            if (maxValue <= 0)
                return graph;

            if (modifier.HasValue)
            {
                // Example: maximum 50 and modifier 100 give a factor of 2, so the highest point
                // plots at 100.
                scaleFactor = modifier.Value / maxValue;
            }

            // True takes the row through indicatorCenter.Y, counted from the bottom: with 10 rows,
            // Y = 2 reads grid row 7.
            if (orientation)
            {
                float[] values = new float[plotData3D.Columns];
                for (int i = 0; i < plotData3D.Columns; i++)
                {
                    values[i] = axisMax.HasValue &&
                        plotData3D.HeightData[(plotData3D.Rows - 1 - (int)indicatorCenter.Y) * plotData3D.Columns + i] * scaleFactor > axisMax
                        ? (float)axisMax.Value
                        : (float)(plotData3D.HeightData[(plotData3D.Rows - 1 - (int)indicatorCenter.Y) * plotData3D.Columns + i] * scaleFactor);
                }

                for (int i = 0; i < plotData3D.Columns; i++)
                {
                    // The x value is a physical offset from the centre of mass: column 5, centre 3
                    // and pixel size 0.5 give 1.0.
                    graph.Add(new GraphCoord((i - centerOfMass.X) * plotData3D.PixelSizeX, values[i]));
                }
            }
            else
            {
                float[] values = new float[plotData3D.Rows];
                for (int y = 0; y < plotData3D.Rows; y++)
                {
                    values[y] = axisMax.HasValue &&
                        plotData3D.HeightData[y * plotData3D.Columns + (int)indicatorCenter.X] * scaleFactor > axisMax
                        ? (float)axisMax.Value
                        : (float)(plotData3D.HeightData[y * plotData3D.Columns + (int)indicatorCenter.X] * scaleFactor);
                }

                for (int y = 0; y < plotData3D.Rows; y++)
                {
                    // The vertical cut reads rows top-down, measuring each offset from Rows minus
                    // centerOfMass.Y and scaling it by PixelSizeX.
                    graph.Add(new GraphCoord((y - (plotData3D.Rows - centerOfMass.Y)) * plotData3D.PixelSizeX, values[y]));
                }
            }

            return graph;
        }

        public static List<GraphCoord> RenderFreeLineProfile(
            GlossPlot3DData plotData3D,
            GlossPoint2d start,
            GlossPoint2d end,
            double? axisMax = null,
            double? modifier = null)
        {
            List<GraphCoord> graph = new List<GraphCoord>();

            if (plotData3D == null || plotData3D.Columns < 1 || plotData3D.Rows < 1
                || plotData3D.HeightData.Length < plotData3D.Columns * plotData3D.Rows)
                return graph;

            float maxValue = plotData3D.HeightData.Max();
            if (maxValue <= 0)
                return graph;

            double scaleFactor = modifier.HasValue ? modifier.Value / maxValue : 1;

            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lineLength = System.Math.Sqrt(dx * dx + dy * dy);

            // About one sample per pixel of length, with at least two steps so a zero-length line
            // still gives three points; a 4.3-pixel line gives 5 steps and 6 samples.
            int steps = System.Math.Max(2, (int)System.Math.Ceiling(lineLength));

            // Uses the separate X and Y pixel sizes, so each point's x value is its fraction t of
            // the physical length.
            double arcLengthTotal = System.Math.Sqrt(
                System.Math.Pow(dx * plotData3D.PixelSizeX, 2) +
                System.Math.Pow(dy * plotData3D.PixelSizeY, 2));

            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double col = start.X + dx * t;
                // The point's Y is flipped the same way as in the horizontal cut.
                double row = plotData3D.Rows - 1 - (start.Y + dy * t);

                double height = BilinearHeight(plotData3D, col, row) * scaleFactor;
                if (axisMax.HasValue && height > axisMax.Value)
                    height = axisMax.Value;

                graph.Add(new GraphCoord(t * arcLengthTotal, height));
            }

            return graph;
        }

        private static double BilinearHeight(GlossPlot3DData plot, double col, double row)
        {
            // Clamping makes points outside the grid read the nearest edge value.
            col = System.Math.Clamp(col, 0, plot.Columns - 1);
            row = System.Math.Clamp(row, 0, plot.Rows - 1);

            int x0 = (int)System.Math.Floor(col);
            int y0 = (int)System.Math.Floor(row);
            // On the last column or row the neighbour index is capped, so no read goes past the
            // edge.
            int x1 = System.Math.Min(x0 + 1, plot.Columns - 1);
            int y1 = System.Math.Min(y0 + 1, plot.Rows - 1);

            double fx = col - x0;
            double fy = row - y0;

            float v00 = plot.HeightData[y0 * plot.Columns + x0];
            float v10 = plot.HeightData[y0 * plot.Columns + x1];
            float v01 = plot.HeightData[y1 * plot.Columns + x0];
            float v11 = plot.HeightData[y1 * plot.Columns + x1];

            // Blends along x in both rows, then along y: fx 0.25 between 2 and 6 gives 3.
            double top = v00 + (v10 - v00) * fx;
            double bottom = v01 + (v11 - v01) * fx;
            return top + (bottom - top) * fy;
        }
    }
}
