using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.Sdk.Devices.Id.Models;

namespace Jalsavo.Sdk.Devices.Id.Business;

public class MathCalculations
{
    public static double StdDev(IEnumerable<double> values)
    {
        var enumerable = values as double[] ?? values.ToArray();
        // An empty sequence gives 0 / 0 = NaN for the mean and so for the result. This is the
        // population deviation (divides by n, not n - 1).
        var mean = enumerable.Sum() / enumerable.Length;
        var sumOfSquares = enumerable.Cast<double>().Select(value => (value - mean) * (value - mean)).Sum();

        return Math.Sqrt(sumOfSquares / enumerable.Length);
    }

    // outputs as two ints (indeces of first to fall in bounds and last to fall in bounds)
    public static Tuple<int, int> FilterArrayByRange(double[] xValues, int lowerBound, int upperBound)
    {
        var firstFound = false;
        var firstIndex = 0;
        var lastIndex = 0;

        for (var i = 0; i < xValues.Length; i++)
        {
            // Both comparisons are strict, so values equal to a bound are outside; if no value
            // passes lowerBound, (0, 0) is returned.
            if (xValues[i] > lowerBound && firstFound == false)
            {
                firstIndex = i;
                firstFound = true;
            }

            // lastIndex follows each value at or below upperBound after the first match; if no
            // value above upperBound follows, it ends at the final index.
            if (xValues[i] > upperBound)
            {
                if (firstFound)
                {
                    lastIndex = i - 1;
                    break;
                }
            }
            else if (firstFound)
            {
                lastIndex = i;
            }
        }

        return new Tuple<int, int>(firstIndex, lastIndex);
    }

    // spreads the x axis values evenly from 0 up to the number of pixels per mm
    public static double[] CalculateMtfXValues(double[] vector, double pixelsPerMillimeter)
    {
        var size = vector.Length;
        var result = new double[size];
        result[0] = 0;

        for (var i = 1; i < size; i++)
        {
            // Each step is pixelsPerMillimeter / (size - 1), so the last value equals
            // pixelsPerMillimeter; e.g. size 5 and 8 gives 0, 2, 4, 6, 8. A single-element vector
            // stays at 0; an empty one throws on result[0].
            result[i] = result[i - 1] + pixelsPerMillimeter / (size - 1);
        }

        return result;
    }

    public static double[,] CalculateEsf(int[] inputData, int roiWidth, int roiHeight)
    {
        // --- Input validation ---
        if (inputData == null)
            throw new ArgumentNullException(nameof(inputData));
        if (roiWidth <= 0 || roiHeight <= 0)
            throw new ArgumentOutOfRangeException("ROI dimensions must be positive.");
        // The length must match exactly because the data is read in row-major order, one row of
        // roiWidth values after another.
        if (inputData.Length != roiWidth * roiHeight)
            throw new ArgumentException("Input data length does not match ROI dimensions.");

        // --- Allocate output ---
        var result = new double[roiHeight, roiWidth];

        // --- Copy and convert data ---
        for (var y = 0; y < roiHeight; y++)
        {
            var rowStart = y * roiWidth;

            for (var x = 0; x < roiWidth; x++)
            {
                // Index in 1D input: row-major order
                var inputIndex = rowStart + x;

                // Copy and convert to double
                result[y, x] = inputData[inputIndex];
            }
        }

        return result;
    }

    // calculates LSF from ESF data using numpy-like approach (deprecated - use CalculateLsf instead)
    [Obsolete]
    public static RoiLsfData CalculateLsfOld(RoiEsfData roiEsfData)
    {
        var roiWidth = roiEsfData.RoiWidth;
        var roiHeight = roiEsfData.RoiHeight;
        var esfArray = roiEsfData.Data;
        var lsfArray = new double[roiHeight, roiWidth];

        // Calculate differences between adjacent pixels (like numpy diff)
        for (var y = 0; y < roiHeight; y++)
        {
            for (var x = 0; x < roiWidth - 1; x++)
            {
                // np.diff equivalent: array[1:] - array[:-1]
                lsfArray[y, x] = esfArray[y, x + 1] - esfArray[y, x];
            }

            // The forward difference yields width - 1 values; the last column is set to 0 so the
            // output keeps the input width.
            lsfArray[y, roiWidth - 1] = 0;
        }

        // Rows are averaged after differencing; the forced zero in the last column pulls that
        // averaged value to 0.
        var averagedLsfArray = AverageVector(lsfArray);
        return new RoiLsfData
        {
            Data = averagedLsfArray
        };
    }


    // calculates LSF from ESF data: first average, then smooth, then differentiate
    public static RoiLsfData CalculateLsf(RoiEsfData roiEsfData)
    {
        if (roiEsfData?.Data == null)
            throw new ArgumentNullException(nameof(roiEsfData));

        // Average ESF rows into a single vector
        var averagedVector = AverageVector(roiEsfData.Data);

        // Smooth immediately with a Savitzky–Golay filter → less noise from the start.
        var smoothActual = SmoothSavitzkyGolay(averagedVector);

        // Differentiate with central differences → not np.diff's forward difference
        var lsfArray = DifferentiateCentral(smoothActual);

        return new RoiLsfData
        {
            Data = lsfArray
        };
    }

    // alternative that does not do row averaging - used for the max gradient position calculation
    public static double[,] CalculateLsfByRow(double[,] esfArray, int roiWidth, int roiHeight)
    {
        var lsfArray = new double[roiHeight, roiWidth];

        for (var y = 0; y < roiHeight; y++)
        {
            // Calculate differences between adjacent pixels (like numpy diff)
            for (var x = 0; x < roiWidth - 1; x++)
            {
                // np.diff equivalent: array[1:] - array[:-1]
                lsfArray[y, x] = esfArray[y, x + 1] - esfArray[y, x];
            }

            // Keeps the output the same width as the input; CalculateMaxGradientPosition never
            // scans this column.
            lsfArray[y, roiWidth - 1] = 0;
        }

        return lsfArray;
    }

    // cleans up the MTF data by removing the rise from the noise floor back up to the MTF range
    public static double[] InterpolateRisingRunsUntilLower(double[] mtf)
    {
        // Sanity
        if (mtf == null) throw new ArgumentNullException(nameof(mtf));
        var n = mtf.Length;
        if (n <= 1) return (double[])mtf.Clone();

        var result = (double[])mtf.Clone();
        var minValue = mtf.Min();

        var i = 0;
        // Each pass either advances i by one or jumps to end, which is greater than start, so the
        // loop always terminates.
        while (i < n - 1)
        {
            // If it doesn't start a rising run → do nothing
            if (result[i + 1] < result[i])
            {
                i++;
                continue;
            }

            var start = i;
            var startValue = result[start];

            // Extend the run as long as the signal is non-decreasing
            var j = i + 1;
            // The run continues while values stay at or above the run's starting value, not merely
            // while each step rises, so small dips above startValue are absorbed into it.
            while (j < n && result[j] >= startValue)
            {
                j++;
            }

            var runLength = j - start - 1; // length of the rising run between start and (j-1)

            double sumRemoved = 0; // sum of original removed samples

            // A run over 10 samples is treated as the rise out of the noise floor: everything
            // after start is forced to the global minimum and scanning stops.
            if (runLength > 10)
            {
                // First, sum the removed samples over the whole tail before we overwrite them
                for (var k = start + 1; k < n; k++)
                {
                    // sumRemoved is accumulated but never returned or read afterwards.
                    sumRemoved += result[k];
                    result[k] = minValue; // pull the tail down
                }

                break; // this was the last rising run → return immediately
            }

            // A shorter run that ends before the array does is bridged by a straight line from
            // startValue to the first lower value at j.
            if (j < n)
            {
                // Non-last run → linear interpolation until next value
                var end = j;
                var endValue = result[end];
                var len = end - start; // number of steps

                for (var k = start + 1; k < end; k++)
                {
                    // With start 3 and end 7, the samples at 4, 5 and 6 get t = 0.25, 0.5 and
                    // 0.75.
                    var t = (double)(k - start) / len; // 0..1
                    result[k] = startValue + (endValue - startValue) * t;
                }

                // Continue scanning from the end of the run
                i = end;
            }
            else
            {
                // No smaller value appears afterwards → fill to the end with the starting value
                for (var k = start + 1; k < n; k++)
                    result[k] = startValue;

                break; // was last already → return
            }
        }

        return result;
    }

    // calculates the mtf via fft
    public static RoiMtfData CalculateMtf(RoiLsfData roiLsfData)
    {
        if (roiLsfData?.Data == null)
            throw new ArgumentNullException(nameof(roiLsfData));

        var data = (double[])roiLsfData.Data.Clone();
        return new RoiMtfData
        {
            Data = FftConversion(data)
        };
    }

    // calculates the distance where max gradient of lsf is
    public static double[] CalculateMaxGradientPosition(double[,] lsfArray)
    {
        if (lsfArray == null)
            throw new ArgumentNullException(nameof(lsfArray));
        var height = lsfArray.GetLength(0);
        var width = lsfArray.GetLength(1);
        var resultArray = new double[height];

        for (var y = 0; y < height; y++)
        {
            // determine maximum gradient value index
            var maxIndex = 0;
            var maxValue = lsfArray[y, 0];

            // The last column is skipped because the row differences store 0 there.
            for (var x = 1; x < width - 1; x++)
            {
                if (lsfArray[y, x] > maxValue)
                {
                    maxValue = lsfArray[y, x];
                    maxIndex = x;
                }
            }

            // Clamp the index to ensure enough space for symmetric summation
            maxIndex = Math.Max(20, Math.Min(maxIndex, width - 20 - 1));

            // calculate points left and right (symmetric)
            double leftSum = 0;

            for (var x = maxIndex - 6; x < maxIndex; x++)
            {
                leftSum += lsfArray[y, x];
            }
            double rightSum = 0;

            for (var x = maxIndex; x < maxIndex + 6; x++)
            {
                rightSum += lsfArray[y, x];
            }

            var left = leftSum / 6;
            var right = rightSum / 6;

            // part being 0 causes weird results!
            var divisor = left + right;
            // Weighted centroid shift: left 2 and right 6 around index 30 give 30 - (2 - 6) / 8 =
            // 30.5.
            var result = divisor != 0 ? maxIndex - (left - right) / divisor : maxIndex;

            // we can have a result which is an accepted value as a double but not in our system - this is a part of calculations that can legitimately encounter NaN, so fall back to maxIndex
            resultArray[y] = double.IsInfinity(result) || double.IsNaN(result) ? maxIndex : result;
        }

        return resultArray;
    }

    // calculates the distance where max gradient of lsf is
    public static double[] CalculateMaxGradientPosition(double[,] esfArray, int roiWidth, int roiHeight)
    {
        var lsfOriginalArray = CalculateLsfByRow(esfArray, roiWidth, roiHeight);
        return CalculateMaxGradientPosition(lsfOriginalArray);
    }

    // averages the rows in the matrix into a vector
    private static double[] AverageVector(double[,] array)
    {
        var rows = array.GetLength(0);
        var cols = array.GetLength(1);
        var result = new double[cols];
        for (var j = 0; j < cols; j++)
        {
            var colAverage = 0.0;
            for (var i = 0; i < rows; i++)
            {
                colAverage += array[i, j];
            }

            colAverage /= rows;
            result[j] = colAverage;
        }

        return result;
    }

    // performs a fast fourier transformation with most significant features at the front of the array
    private static double[] FftConversion(double[] vector)
    {
        var n = vector.Length;

        // Truncation: round down to the next power of 2
        var powerOf2 = 1;
        while (powerOf2 * 2 <= n) powerOf2 *= 2;

        // Samples beyond the largest power of two are dropped, not zero-padded: 300 samples keep
        // the first 256 and return 128 magnitudes.
        if (powerOf2 != n)
        {
            var tmp = new double[powerOf2];
            Array.Copy(vector, tmp, powerOf2);   // push in lower values
            vector = tmp;
            n = powerOf2;
        }

        // Only the lower half is kept because the spectrum of a real input is mirrored about n/2.
        var outSize = n / 2;                            // output size like Python

        // Convert the input array into Complex values
        var xComplex = new Complex[n];
        for (var i = 0; i < n; i++)
            xComplex[i] = new Complex(vector[i], 0);

        // FFT calculation with the recursive implementation (Cooley-Tukey)
        var fftResult = Fft(xComplex);

        // Take the magnitude of the first 'outSize' coefficients, normalized by the first coefficient
        var magnitudes = new double[outSize];
        for (var i = 0; i < outSize; i++)
            magnitudes[i] = fftResult[i].Abs() / fftResult[0].Abs();

        // Divide by the first normalized magnitude
        var meanMagnitude = magnitudes[0];
        for (var i = 0; i < outSize; i++)
            magnitudes[i] /= meanMagnitude;

        return magnitudes;
    }

    private static Complex[] Fft(Complex[] x)
    {
        // FFT implementation using the Cooley-Tukey algorithm

        var n = x.Length;
        var y = new Complex[n];

        // base case
        if (n == 1)
        {
            y[0] = x[0];
            return y;
        }

        // Ensure n is a power of 2
        if (n % 2 != 0) Console.WriteLine("error fft cant be a number that isn't a power of 2");

        // Split the array into two - fft of even and odd components
        var evenRaw = new Complex[n / 2];
        var oddRaw = new Complex[n / 2];

        for (var i = 0; i < n / 2; i++)
            evenRaw[i] = x[2 * i];
        for (var i = 0; i < n / 2; i++)
            oddRaw[i] = x[2 * i + 1];


        // compute DFT recursively
        var q = Fft(evenRaw);
        var r = Fft(oddRaw);

        for (var k = 0; k < n / 2; k++)
        {
            // Twiddle factor e^(-2πik/n) combines the even and odd half transforms into bins k and
            // k + n/2.
            var angle = -2 * k * Math.PI / n;
            var rotator = new Complex(Math.Cos(angle), Math.Sin(angle));
            y[k] = q[k].Plus(rotator.Times(r[k]));
            y[k + n / 2] = q[k].Minus(rotator.Times(r[k]));
        }

        return y;
    }

    // performs a savitsky golay filter to smooth the results
    private static double[] SmoothSavitzkyGolay(double[] input)
    {
        var coefficients = new[]
            { -36, 9, 44, 69, 84, 89, 84, 69, 44, 9, -36 }; // standard quadratic 11-point kernel (normalized by 429)

        var n = input.Length;
        var result = new double[n];

        for (var i = 0; i < n; i++)
        {
            double sum = 0;
            for (var j = -5; j <= 5; j++)
            {
                // Mirroring without repeating the edge sample: for length 10, index -2 maps to 2
                // and index 11 maps to 7.
                var idx = ReflectIndex(i + j, n); // Padding
                // Coefficients sum to 429, so dividing by 429 preserves a constant signal exactly.
                sum += coefficients[j + 5] * input[idx];
            }

            result[i] = sum / 429.0;
        }

        return result;
    }

    // calculates the index mirrored into the array for a given index and length of array
    private static int ReflectIndex(int index, int length)
    {
        // Guards the reflection loop, which would otherwise never settle for a length of 1.
        if (length <= 1)
            return 0;

        // This function mirrors an index at the array boundaries
        while (index < 0 || index >= length)
        {
            if (index < 0)
                index = -index;
            else
                index = 2 * length - 2 - index;
        }

        return index;
    }

    // calculates the central difference matching the smoothed ESF
    private static double[] DifferentiateCentral(double[] input)
    {
        var n = input.Length;
        var result = new double[n];

        if (n == 0) return result;
        if (n == 1)
        {
            result[0] = 0;
            return result;
        }

        // Forward at the start
        result[0] = input[1] - input[0];

        // Central difference is symmetrically centered (2 values).
        for (var i = 1; i < n - 1; i++)
            result[i] = 0.5 * (input[i + 1] - input[i - 1]);

        // Backward at the end
        result[n - 1] = input[n - 1] - input[n - 2];

        return result;
    }

    // checks if the next value is a new minimum
    public static double CheckMinimum(double input, double currentMinimum)
    {
        // NaN is propagated on purpose so that a running minimum taken over bad data stays NaN
        // instead of being hidden by Math.Min.
        if (double.IsNaN(input) || double.IsNaN(currentMinimum))
        {
            return double.NaN;
        }

        return Math.Min(input, currentMinimum);
    }
    
    // checks if the next value is a new maximum
    public static double CheckMaximum(double input, double currentMaximum)
    {
        // Same NaN propagation as CheckMinimum, applied to a running maximum.
        if (double.IsNaN(input) || double.IsNaN(currentMaximum))
        {
            return double.NaN;
        }

        return Math.Max(input, currentMaximum);
    }


    // complex numbers used in the fft calculation
    public class Complex
    {
        private readonly double _re;
        private readonly double _im;

        public Complex(double real, double imaginary)
        {
            _re = real;
            _im = imaginary;
        }

        // create and return a new object whose value is (this + b)
        public Complex Plus(Complex b)
        {
            var a = this; // invoking object
            var real = a._re + b._re;
            var imag = a._im + b._im;
            return new Complex(real, imag);
        }

        // create and return a new object whose value is (this - b)
        public Complex Minus(Complex b)
        {
            var a = this;
            var real = a._re - b._re;
            var imag = a._im - b._im;
            return new Complex(real, imag);
        }

        // create and return a new object whose value is (this * b)
        public Complex Times(Complex b)
        {
            var a = this;
            var real = a._re * b._re - a._im * b._im;
            var imag = a._re * b._im + a._im * b._re;
            return new Complex(real, imag);
        }

        // Modulus
        public double Abs()
        {
            return Math.Sqrt((_re * _re) + (_im * _im));
        }
    }
}
