/*
 * Computes 2-D FFTs of a [x, y] complex array in place with MathNet.Numerics, one axis at a time.
 * The forward pass transforms along x for each y, then along y for each x; the inverse pass does
 * the axes in the opposite order. Both use NoScaling, so a forward pass followed by an inverse
 * pass returns the input multiplied by dimX * dimY. Both methods return the array they were given.
 */
using MathNet.Numerics;

namespace Jalsavo.SolneLia.Business.Tams
{
    public class FourierTransform
    {
        public static Complex32[,] PerformForward2DFFT(Complex32[,] data, int dimX, int dimY)
        {
            for (int j = 0; j < dimY; j++)
            {
                // Fourier.Forward works on a 1-D array, so each line is copied into a buffer,
                // transformed, and copied back.
                Complex32[] buff = new Complex32[dimX];
                for (int i = 0; i < dimX; i++)
                {
                    buff[i] = data[i, j];
                }
                MathNet.Numerics.IntegralTransforms.Fourier.Forward(buff, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
                for (int i = 0; i < dimX; i++)
                {
                    data[i, j] = buff[i];
                }
            }
            for (int i = 0; i < dimX; i++)
            {
                Complex32[] buff = new Complex32[dimY];
                for (int j = 0; j < dimY; j++)
                {
                    buff[j] = data[i, j];
                }
                MathNet.Numerics.IntegralTransforms.Fourier.Forward(buff, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
                for (int j = 0; j < dimY; j++)
                {
                    data[i, j] = buff[j];
                }
            }
            return data;
        }

        public static Complex32[,] PerformInverse2DFFT(Complex32[,] data, int dimX, int dimY)
        {
            // In this method j walks the x axis and i walks the y axis, the reverse of the naming
            // used in the forward method.
            for (int j = 0; j < dimX; j++)
            {
                Complex32[] buff = new Complex32[dimY];
                for (int i = 0; i < dimY; i++)
                {
                    buff[i] = data[j, i];
                }
                MathNet.Numerics.IntegralTransforms.Fourier.Inverse(buff, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
                for (int i = 0; i < dimY; i++)
                {
                    data[j, i] = buff[i];
                }
            }
            for (int i = 0; i < dimY; i++)
            {
                Complex32[] buff = new Complex32[dimX];
                for (int j = 0; j < dimX; j++)
                {
                    buff[j] = data[j, i];
                }
                MathNet.Numerics.IntegralTransforms.Fourier.Inverse(buff, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
                for (int j = 0; j < dimX; j++)
                {
                    data[j, i] = buff[j];
                }
            }
            return data;
        }
    }
}
