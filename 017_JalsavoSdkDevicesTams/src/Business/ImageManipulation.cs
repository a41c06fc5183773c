namespace Jalsavo.Sdk.Devices.Tams.Business;

/// <summary>
/// Provides methods for many different image manipulation techniques.
/// <para />
/// This class is not intended for external use, but is made public for reference if required.
/// </summary>
public class ImageManipulation
{
    /// <summary>
    /// Method to calculate the standard deviation of an 8-bit grey-scale image.
    /// </summary>
    /// <param name="imageData">The image data to calculate for.</param>
    /// <returns>The standard deviation value of the image.</returns>
    public static float Calculate8BitGreyImageStandardDeviation(byte[] imageData)
    {
        // Return default if image data is invalid
        if (imageData == null || imageData.Length == 0)
            return default;

        // Declare variable for the mean
        double mean = default;

        // For each byte in the image data array
        for (int byteCounter = 0; byteCounter < imageData.Length; byteCounter++)
        {
            // Add current byte value to the mean
            mean += imageData[byteCounter];
        }

        // Complete the mean calculation
        mean /= imageData.Length;

        // Declare variable for the running squared difference
        double diff = default;

        // For each byte in the image data array
        for (int byteCounter = 0; byteCounter < imageData.Length; byteCounter++)
        {
            // Declare variable for the temporary difference
            double tempDiff = imageData[byteCounter] - mean;

            // Calculate the running difference
            diff += tempDiff * tempDiff;
        }

        // Return the calculated standard deviation
        return (float)Math.Sqrt(diff / imageData.Length);
    }

    /// <summary>
    /// Calculates the standard deviation of a <see cref="double"/> map where a single map cell is 8 bytes.
    /// The image dimensions are required to determine the number of cells in the map.
    /// </summary>
    /// <param name="mapData">The image data to calculate for.</param>
    /// <param name="cells">The number of map cells.</param>
    /// <returns>The standard deviation value of the image.</returns>
    public static float? CalculateDoubleMapStandardDeviation(byte[] mapData, int cells)
    {
        // Needs at least cells * 8 bytes; extra trailing bytes are ignored. Returns null, not
        // zero, on bad input.
        if (mapData == null || cells <= 0 || mapData.Length < cells * sizeof(double))
            return default;

        // Create a double array view into the map cells
        var cellValues = new double[cells];
        // Copies raw bytes in machine byte order, so the map must be in the host's endianness.
        Buffer.BlockCopy(mapData, 0, cellValues, 0, cells * sizeof(double));

        // Calculate the mean using only valid values
        double mean = 0;
        // Counts only finite cells, so NaN or infinite cells neither shift the mean nor the
        // divisor.
        int count = 0;

        foreach (var value in cellValues)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                mean += value;
                count++;
            }
        }

        // Exit if clearly an invalid case
        if (count == 0)
            return default;

        // Example: cells 2, NaN, 4 give count 2 and mean 3.
        mean /= count;

        // Calculate the variance using only valid values
        double diff = 0;
        foreach (var value in cellValues)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                // Same finite filter as the mean pass; a mismatch would divide by the wrong count.
                double tempDiff = value - mean;
                diff += tempDiff * tempDiff;
            }
        }

        // Return the calculated standard deviation
        return (float)Math.Sqrt(diff / count);
    }
}
