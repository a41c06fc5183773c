using System;
using System.Linq;

namespace Jalsavo.SolneLia.Business.Tams
{
    /// <summary>
    /// Static helpers over height maps stored row-major in a flat array: point (x, y) is at index y
    /// * dimX + x, so dataIn must hold at least dimX * dimY values.
    /// </summary>
    public class Calculations
    {
        private static readonly double _pi = Math.PI;

        /// <summary>
        /// Sa Calculations : average value of all profile values
        /// </summary>
        /// <param name="dataIn">List of point </param>
        /// <param name="dimX">number of points</param>
        /// <param name="dimY">number of lines</param>
        /// <returns>Sa value in same unit of data</returns>
        public static double SaCalculation(double[] dataIn, int dimX, int dimY)
        {
            // Two passes: the global mean must be known before any absolute deviation is summed.
            // With dimX or dimY zero the divisions give NaN, not zero.
            double sa = 0, moy =0;
            for (int y = 0; y < dimY; y++)
            {
                for (int x = 0; x < dimX; x++)
                {
                    moy += dataIn[y * dimX + x];
                }
            }
            moy = moy / (dimX * dimY);
            for (int y = 0; y < dimY; y++)
            {
                for (int x = 0; x < dimX; x++)
                {
                    // Deviations are taken from the mean, so a constant offset in the data does
                    // not change Sa. For values {1, 3}, the mean is 2 and Sa is 1.
                    sa += Math.Abs(dataIn[y * dimX + x] - moy);
                }
            }
            sa = sa / (dimX * dimY);
            return sa;
        }

        /// <summary>
        /// Ra Calculations in X direction
        /// </summary>
        /// <param name="dataIn">List of point</param>
        /// <param name="dimX">number of points</param>
        /// <param name="dimY">number of lines</param>
        /// <returns>RaX value in same unit of data</returns>
        public static double RaXCalculation(double[] dataIn, int dimX, int dimY)
        {
            double sum = 0;

            for (int y = 0; y < dimY; y++)
            {
                // Each row uses its own mean, so a tilt between rows does not add to RaX the way
                // it does to Sa.
                double moy = 0;
                for (int x = 0; x < dimX; x++)
                {
                    moy += dataIn[y * dimX + x];
                }
                moy = moy / dimX;
                double ra = 0;
                for (int x = 0; x < dimX; x++)
                {
                    ra += Math.Abs(dataIn[y * dimX + x] - moy);
                }
                ra = ra / dimX;
                sum += ra;
            }
            sum = sum / dimY;
            return sum;
        }

        /// <summary>
        /// Ra Calculations in Y direction
        /// </summary>
        /// <param name="dataIn">List of point</param>
        /// <param name="dimX">number of points</param>
        /// <param name="dimY">number of lines</param>
        /// <returns>RaY value in same unit of data</returns>
        public static double RaYCalculation(double[] dataIn, int dimX, int dimY)
        {
            double sum = 0;

            // Same as RaXCalculation with the roles swapped: each column has its own mean and the
            // column Ra values are averaged over dimX.
            for (int x = 0; x < dimX; x++)
            {
                double moy = 0;
                for (int y = 0; y < dimY; y++)
                {
                    moy += dataIn[y * dimX + x];
                }
                moy = moy / dimY;
                double ra = 0;
                for (int y = 0; y < dimY; y++)
                {
                    ra += Math.Abs(dataIn[y * dimX + x] - moy);
                }
                ra = ra / dimY;
                sum += ra;
                
            }
            sum = sum / dimX;
            return sum;
        }

        /// <summary>
        /// Rz Calculations
        /// The average value of successively the height difference between the min and max ones
        /// Rz = Sigma n=1 5 (Max_height_i - Min_height_i))/5.
        /// </summary>
        /// <param name="dataIn">List of point</param>
        /// <param name="dim">number of points or number of lines corresponding to the orientation of the profile</param>
        /// <param name="nsplit">number of subprofile: 10</param>
        /// <returns>Rz optical unit</returns>
        public static double RzCalculation(double[] dataIn, int dim, int nsplit)
        {
            // Integer division: trailing points beyond nsplit * length are ignored. For example,
            // dim 1005 with nsplit 10 gives 10 segments of 100 points, and the last 5 points are
            // dropped.
            int length = dim / nsplit;
            double rz = 0;
            // One buffer is reused for every segment. Sorting it in place leaves dataIn unchanged
            // because Array.Copy refills it first.
            double[] data = new double[length];
            for (int i = 0; i < nsplit; i++)
            {
                Array.Copy(dataIn, i * length, data, 0, length);
                // After the sort, the first and last elements are the segment min and max. If
                // length is 0, data[length - 1] throws.
                Array.Sort(data);
                double max = data[length - 1];
                double min = data[0];
                rz += max - min;
            }
            rz = rz / nsplit;
            return rz;
        }

        /// <summary>
        /// Rsm calculations
        /// </summary>
        /// <param name="dataIn">List of point Corresponding to de profile</param>
        /// <param name="dimXIn"> Number of points within data</param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static double RsmCalculation(double[] dataIn, int dimXIn, double res)
        {
            double rsm = 0;
            int nbPeaks = 0, prevCross = 0, currCross = 0, prevCr = 0;
            
            // A crossing only counts when the interval's peak-to-valley height exceeds 10% of Rz
            // taken over 10 segments. This filters out noise oscillations around zero.
            double rz_rsm = RzCalculation(dataIn, dimXIn, 10) * 0.1;
            // Minimum interval width is 1% of the profile length. For example, 500 points gives
            // prop 5, so intervals of 5 points or fewer are rejected.
            int prop = (int)(0.01 * (double)dimXIn);
            for (int i = 1; i < dimXIn; i++)
            {
                // A zero crossing is a strict sign change between neighbours. A sample that is
                // exactly 0 breaks the pair and is not counted as a crossing.
                if (dataIn[i - 1] > 0 && dataIn[i] < 0 || (dataIn[i - 1] < 0 && dataIn[i] > 0))
                {
                    // The first crossing only sets the start position. Later crossings are
                    // measured from the last accepted crossing, prevCr.
                    if (currCross == 0)
                    {
                        currCross = i;
                        prevCr = i;
                    }
                    else
                    {
                        int datasize = i - prevCr;
                        double max = dataIn.Skip(prevCr).Take(datasize).Max();
                        double min = dataIn.Skip(prevCr).Take(datasize).Min();
                        if (datasize > prop && (max - min) > rz_rsm)
                        {
                            nbPeaks++;
                            prevCross = i;
                            prevCr = i;
                        }
                    }
                }
            }
            // Each accepted interval covers half a wave (one sign change), so two of them make one
            // peak spacing.
            nbPeaks /= 2;
            if (nbPeaks > 1)
            {
                // Average spacing in units of res: the span from the first to the last accepted
                // crossing, divided by the number of full waves. When there are fewer than 2
                // waves, the result stays 0.
                rsm = (prevCross - currCross) * res / nbPeaks;
            }
            return rsm;
        }

        /// <summary>
        /// RSM2D
        /// </summary>
        /// <param name="dataIn"></param>
        /// <param name="dimX"></param>
        /// <param name="dimY"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static double Rsm2DCalculation(double[] dataIn, int dimX, int dimY, double res)
        {
            double rsm = 0;
            int nbResult = 0;
            for (int i = 0; i < dimY; i++)
            {
                double[] profile = new double[dimX];
                Array.Copy(dataIn, i * dimX, profile, 0, dimX);
                double rsmColumn = RsmCalculation(profile, dimX, res);
                // Rows with no measurable spacing return 0 and are excluded from the average. If
                // every row returns 0, nbResult is 0 and the division gives NaN.
                if (rsmColumn > 0)
                {
                    rsm += rsmColumn;
                    nbResult++;
                }
            }
            rsm /= nbResult;
            return rsm;
        }

        /// <summary>
        /// To compute the Ra on a small profile in X direction
        /// </summary>
        /// <param name="dataIn"></param>
        /// <param name="dimX"></param>
        /// <param name="dimY"></param>
        /// <param name="posX"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static double RaComputation(double[] dataIn, int dimX, int dimY, int posX, int size)
        {
            double sum = 0;

            // The window runs from posX - size/2 inclusive to posX + size/2 exclusive. For an odd
            // size, only size - 1 points are summed, and the sums are divided by that count. The
            // window must stay within [0, dimX).
            for (int y = 0; y < dimY; y++)
            {
                double moy = 0;
                for (int x = posX - size / 2; x < posX + size / 2; x++)
                {
                    moy += dataIn[y * dimX + x];
                }
                moy = moy / (2 * (size / 2));
                double ra = 0;
                for (int x = posX - size / 2; x < posX + size / 2; x++)
                {
                    ra += Math.Abs(dataIn[y * dimX + x] - moy);
                }
                ra = ra / (2 * (size / 2));
                sum += ra;
            }
            sum = sum / dimY;
            return sum;
        }

        /// <summary>
        /// To compute the Rq on a small profile in X direction
        /// </summary>
        /// <param name="dataIn"></param>
        /// <param name="dimX"></param>
        /// <param name="dimY"></param>
        /// <param name="posX"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static double RqComputation(double[] dataIn, int dimX, int dimY, int posX, int size)
        {
            double sum = 0;

            // Same window rules as RaComputation; the RMS deviation is averaged over rows.
            for (int y = 0; y < dimY; y++)
            {
                double moy = 0;
                for (int x = posX - size / 2; x < posX + size / 2; x++)
                {
                    moy += dataIn[y * dimX + x];
                }
                moy = moy / (2 * (size / 2));
                double rq = 0;
                for (int x = posX - size / 2; x < posX + size / 2; x++)
                {
                    rq += Math.Pow((dataIn[y * dimX + x] - moy), 2);
                }
                rq /= 2 * (size / 2);
                rq = Math.Sqrt(rq);
                sum += rq;
            }
            sum /= dimY;
            return sum;
        }

        /// <summary>
        /// Slope map computation
        /// </summary>
        /// <param name="unwrapped">unwrapped phase</param>
        /// <param name="map"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="surDis"></param>
        /// <param name="fringe"></param>
        public static void SlopeMapComputationLegacy(int[] unwrapped, double[] map, int width, int height, double surDis, double fringe)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    //1 pi in unwrapped equal 2 fringes in rad/m
                    map[y * width + x] = fringe * unwrapped[y * width + x] / (4 * _pi * surDis);
                }
            }
        }

        /// <summary>
        /// compute a waviness for the ecoat mode by computing a standard deviation on a kernel for several positions
        /// </summary>
        /// <param name="dataIn">The input</param>
        /// <param name="width">The width of dataIn</param>
        /// <param name="height">The height of dataIn</param>
        /// <param name="dimX">Number of points in X</param>
        /// <param name="dimY">Number of points in Y</param>
        /// <param name="kerX">The size of the kernel in X</param>
        /// <param name="kerY">The size of the kernel in Y</param>
        /// <returns></returns>
        public static double WavinessComputationECoat(double[] dataIn, int width, int height, int dimX, int dimY, int kerX, int kerY)
        {
            double waviness = 0;
            double[] data = new double[kerX * kerY];

            // Kernels sit on a grid that divides the image into dimX + 1 by dimY + 1 cells. For
            // example, width 1000 and dimX 9 give stepX 100.
            int stepX = width / (dimX + 1);
            int stepY = height / (dimY + 1);
            int length = kerX * kerY;
            int sizeGrid = dimX * dimY;
            // The loops start at 1 and run up to dimX and dimY, so dimX * dimY
            // kernels are summed. The sum is divided by dimX * dimY.
            for (int l = 1; l <= dimY; l++)
            {
                for (int c = 1; c <= dimX; c++)
                {
                    for (int k = 0; k < kerY; k++)
                    {
                        for (int j = 0; j < kerX; j++)
                        {
                            // Each kernel's top-left corner is at (c * stepX, l * stepY), and the
                            // kernel must fit inside width and height.
                            data[k * kerX + j] = dataIn[(l * stepY + k) * width + c * stepX + j];
                        }
                    }
                    double std = StandardDeviation(data, length);
                    waviness += std;
                }
            }
            waviness /= sizeGrid;
            return waviness;
        }


        /// <summary>
        /// internal method to compute a standard deviation
        /// </summary>
        /// <param name="data">input</param>
        /// <param name="n">the length of the kernel</param>
        /// <returns></returns>
        private static double StandardDeviation(double[] data, int n)
        {
            // Population standard deviation (divides by n, not n - 1). n is expected to equal
            // data.Length.
            double avg = data.Average();
            double sta = data.Sum(d => Math.Pow(d - avg, 2));
            return Math.Sqrt(sta / n);
        }

        /// <summary>
        /// Compute a curvature
        /// </summary>
        /// <param name="data"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="res"></param>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static double[] CurvatureComputation(double[] data, int width, int height, double res, char dir)
        {
            // Central differences are used inside the array and one-sided differences at the two
            // edges, so each line needs at least 2 samples.
            double invdel = 1 / res;
            double[] curv = new double[width * height];

            // Any dir other than 'x' or 'y' returns an all-zero array.
            switch (dir)
            {
                case 'x':
                    for (int i = 0; i < height; i++)
                    {
                        curv[i * width] = (data[i * width + 1] - data[i * width]) * invdel;
                        for (int j = 1; j < width - 1; j++)
                        {
                            curv[i * width + j] = 0.5 * (data[i * width + j + 1] - data[i * width + j - 1]) * invdel;
                        }
                        curv[i * width + width - 1] = (data[i * width + width - 1] - data[i * width + width - 2]) * invdel;
                    }
                    break;
                case 'y':
                    for (int i = 0; i < width; i++)
                    {
                        curv[i] = (data[width + i] - data[i]) * invdel;
                        for (int j = 1; j < height - 1; j++)
                        {
                            curv[j * width + i] = 0.5 * (data[(j + 1) * width + i] - data[(j - 1) * width + i]) * invdel;
                        }
                        curv[(height - 1) * width + i] = (data[(height - 1) * width + i] - data[(height - 2) * width + i]) * invdel;
                    }
                    break;
                default:
                    break;
            }
            return curv;
        }

        /// <summary>
        /// Hoe et al. established (http://onlinelibrary.wiley.com/doi/10.1002/jcc.540181205/abstract)
        /// a mathematical correlation between the Wsa3-10 value and the PCI as
        /// PCI = 9.3237 exp(-0,039*Wsa3-10)
        /// </summary>
        /// <param name="waviness"></param>
        /// <returns></returns>
        public static double PCICalculation(double waviness) {
            // Non-positive values and NaN both return 0, because the negated comparison is also
            // true for NaN.
            if (!(waviness > 0))
            {
                return 0;
            }
            return 9.3237 * Math.Exp(-0.039 * waviness);
        }
    }
}
