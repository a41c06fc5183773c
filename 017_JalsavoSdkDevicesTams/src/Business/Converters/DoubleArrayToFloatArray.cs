/*
 * Narrows a nullable double array to a float array of the same length, element by element, and
 * returns null for null input.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business.Converters
{
    public class DoubleArrayToFloatArray
    {
        public static float[]? ToFloatArray(double[]? source)
        {
            if (source == null)
                return null;

            var result = new float[source.Length];
            for (var i = 0; i < source.Length; i++)
            {
                var d = source[i];
                // NaN fails both comparisons and is cast through as NaN, while double infinities
                // exceed the limits and are clamped like any other overflow.
                if (d > float.MaxValue || d < float.MinValue)
                {
                    // Map any overflow to the nearest finite limit rather than ±Infinity.
                    result[i] = d > 0 ? float.MaxValue : float.MinValue;
                }
                else
                {
                    result[i] = (float)d;
                }
            }
            return result;
        }
    }
}
