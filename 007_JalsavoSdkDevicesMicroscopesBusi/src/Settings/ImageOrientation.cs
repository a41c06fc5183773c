using System.Text.Json.Serialization;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Settings;

/// <summary>
///     How a captured image should be transformed before it is delivered: mirrored and/or rotated.
/// </summary>
public sealed record ImageOrientation
{
    /// <summary>
    ///     Gets whether to mirror left and right.
    /// </summary>
    public bool FlipHorizontal { get; init; }

    /// <summary>
    ///     Gets whether to mirror top and bottom.
    /// </summary>
    public bool FlipVertical { get; init; }

    /// <summary>
    ///     Gets the rotation in degrees. Only 0, 90, 180 and 270 are supported.
    /// </summary>
    public int Rotation { get; init; }

    /// <summary>
    ///     Gets whether this orientation leaves the image untouched.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity => !FlipHorizontal && !FlipVertical && Rotation % 360 == 0;

    /// <summary>
    ///     Validates and normalises a rotation to 0, 90, 180 or 270.
    /// </summary>
    /// <param name="degrees"> The requested rotation. </param>
    /// <returns> The normalised rotation. </returns>
    /// <exception cref="ArgumentOutOfRangeException"> Thrown for anything other than a right angle. </exception>
    public static int NormalizeRotation(int degrees)
    {
        // C# % keeps the sign of the dividend, e.g. -90 % 360 = -90, which the next step turns
        // into 270.
        int normalised = degrees % 360;

        if (normalised < 0)
            normalised += 360;

        return normalised switch
        {
            0 or 90 or 180 or 270 => normalised,
            _ => throw new ArgumentOutOfRangeException(nameof(degrees), degrees, "Only 0, 90, 180 and 270 degrees are supported.")
        };
    } // NormalizeRotation
} // ImageOrientation
