/*
 * Filters a 2-D complex spectrum in place with Gaussian weights. ComputeWavelengths first fills
 * the per-axis wavelength tables, in samples, in FFT bin order. GaussFilter turns a table pair and
 * a cutoff into a separable weight grid, scales it so its peak is 1, and flips it into a high-pass
 * when asked. Field2DGaussFilteringBis chooses one grid or multiplies two by filter type, then
 * ApplyingFilter multiplies the data by the weights. The data must be in the frequency domain with
 * the zero-frequency bin at [0,0].
 */
using MathNet.Numerics;
using System;

namespace Jalsavo.SolneLia.Business.Tams
{
    public static class Filtering
    {
        private static readonly double _pi = Math.PI;
        public static void Field2DGaussFilteringBis(Complex32[,] data, double[][] wavelength, int[] dim, double lc, double lc2, 
            double res, string filterType)
        {
            int dimX = dim[0];
            int dimY = dim[1];
            double[,] fg = new double[dimX, dimY];
            // An unrecognized filterType leaves fg as the all-zero grid allocated above, so
            // ApplyingFilter zeroes every element.
            switch (filterType)
            {
                case "hpf":
                    fg = GaussFilter(wavelength, dim, lc, res, filterType);
                    break;
                case "lpf":
                    fg = GaussFilter(wavelength, dim, lc2, res, filterType);
                    break;
                // Band-pass is a high-pass at lc2 multiplied by a low-pass at lc, then divided by
                // its own peak so the largest weight is 1 again. Bin [0,0] is 0 in both factors.
                case "bpf":
                    double[,] fg_hight = GaussFilter(wavelength, dim, lc2, res, "hpf");
                    double[,] fg_low = GaussFilter(wavelength, dim, lc, res, "lpf");
                    double max = 0;
                    for (int j = 0; j < dimY; j++)
                    {
                        for (int i = 0; i < dimX; i++)
                        {
                            fg[i, j] = fg_hight[i, j] * fg_low[i, j];
                            if (fg[i, j] > max)
                            {
                                max = fg[i, j];
                            }
                        }
                    }
                    for (int j = 0; j < dimY; j++)
                    {
                        for (int i = 0; i < dimX; i++)
                        {
                            fg[i, j] /= max;
                        }
                    }
                    break;
            }
            ApplyingFilter(data, fg, dimX, dimY);
        }

        /// <summary>
        /// Divides only the first nbPt entries by nbPt; for example, with nbPt 4 a value of 8
        /// becomes 2.
        /// </summary>
        public static void NormalizeArray(double[] array, int nbPt)
        {
            for (int i = 0; i < nbPt; i++)
            {
                array[i] /= (double)nbPt;
            }

        }

        private static double[,] GaussFilter(double[][] wavelength, int[] dim, double lc, double res, string filterType)
        {
            int dimX = dim[0];
            int dimY = dim[1];
            // Converts the cutoff from physical units to samples so it compares directly with the
            // wavelength tables.
            double lcx = lc / res;
            double lcy = lc / res;
            // pi * gam^2 equals ln 2, so each axis weight is exp(-ln2 * (lc/λ)^2). It equals 0.5
            // when the wavelength equals the cutoff and approaches 1 for long wavelengths.
            double gam = Math.Sqrt(Math.Log(2) / _pi);
            double[] fx = new double[dimX];
            double[] fy = new double[dimY];
            double[,] fg = new double[dimX, dimY];
            for (int i = 0; i < dimX; i++)
            {
                fx[i] = Math.Exp(-_pi * Math.Pow(gam * lcx / wavelength[0][i], 2));
            }
            for (int j = 0; j < dimY; j++)
            {
                fy[j] = Math.Exp(-_pi * Math.Pow(gam * lcy / wavelength[1][j], 2));
            }
            double max = 0;
            for (int j = 0; j < dimY; j++)
            {
                for (int i = 0; i < dimX; i++)
                {
                    // The 2-D weight is the product of the two axis weights, so it is separable
                    // rather than radially symmetric.
                    fg[i, j] = fy[j] * fx[i];
                    if (fg[i, j] > max)
                    {
                        max = fg[i, j];
                    }
                }
            }
            for (int j = 0; j < dimY; j++)
            {
                for (int i = 0; i < dimX; i++)
                {
                    fg[i, j] /= max;
                    // The complement is taken after normalizing, so a high-pass weight is 1 minus
                    // the peak-scaled low-pass weight.
                    if (filterType == "hpf")
                    {
                        fg[i, j] = 1 - fg[i, j];
                    }
                }
            }
            // Bin [0,0] is the zero frequency, so every filter type removes the mean of the field.
            fg[0, 0] = 0;
            return fg;
        }

        /// <summary>
        /// Fills the caller's arrays and returns the same arrays, so each inner array must be at
        /// least dimX or dimY long. For lim 8 the table becomes [8,8,4,2,2,2,4,8]: positive bins
        /// get lim/i by integer division, and the negative bins after lim/2 count back up.
        /// </summary>
        public static double[][] ComputeWavelengths(double[][] wavelength, int dimX, int dimY)
        {
            void getWavelength(double[] p, int lim)
            {
                for (int i = 1; i <= lim / 2; i++)
                {
                    int m = lim / i;
                    p[i] = m;
                }
                // Bin 0 has no finite wavelength, so it borrows bin 1's value to keep the Gaussian
                // finite. GaussFilter zeroes [0,0] anyway.
                p[0] = p[1];
                int j = lim / 2 + 1;
                for (int i = -((lim - 1) / 2); i < 0; i++)
                {
                    int m = lim / Math.Abs(i);
                    p[j] = m;
                    j++;
                }
            }
            getWavelength(wavelength[0], dimX);
            getWavelength(wavelength[1], dimY);
            return wavelength;
        }

        /// <summary>
        /// Multiplies both the real and imaginary parts by the same float weight, which scales the
        /// magnitude and leaves the phase unchanged.
        /// </summary>
        private static void ApplyingFilter(Complex32[,] data, double[,] fg, int nx, int ny)
        {
            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    float f = (float)fg[i, j];
                    data[i, j] = new Complex32(data[i, j].Real * f, data[i, j].Imaginary * f);
                }
            }
        }
    }
}
