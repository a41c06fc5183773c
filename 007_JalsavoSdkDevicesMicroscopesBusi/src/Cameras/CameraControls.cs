namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// The state and range of one camera control.
/// </summary>
public sealed record CameraControlDescriptor
{
    public required string Key { get; init; }

    public double Minimum { get; init; }

    public double Maximum { get; init; }

    public double Step { get; init; }

    public double Value { get; init; }

    public bool IsAutomatic { get; init; }

    public bool SupportsAutomatic { get; init; }

    /// <summary>The unit of the value, e.g. <c>ms</c> or <c>K</c>; null for device units.</summary>
    public string? Unit { get; init; }
}

/// <summary>
/// A requested value for one camera control; stored with the microscope settings.
/// </summary>
public sealed record CameraControlSetting
{
    public string Key { get; init; } = string.Empty;

    /// <summary>The target value; ignored when <see cref="Automatic"/> is set.</summary>
    public double? Value { get; init; }

    /// <summary>Hands the control to the camera's automatic regulation.</summary>
    public bool Automatic { get; init; }
}

/// <summary>
/// The control keys a microscope camera understands.
/// </summary>
public static class CameraControlKeys
{
    public const string ExposureTime = "exposureTime";
    public const string Gain = "gain";
    public const string Brightness = "brightness";
    public const string Contrast = "contrast";
    public const string Saturation = "saturation";
    public const string Gamma = "gamma";
    public const string Hue = "hue";
    public const string Sharpness = "sharpness";
    public const string WhiteBalance = "whiteBalance";
    public const string BacklightCompensation = "backlightCompensation";

    public static IReadOnlyList<string> All { get; } =
    [
        ExposureTime, Gain, Brightness, Contrast, Saturation, Gamma, Hue, Sharpness, WhiteBalance, BacklightCompensation
    ];
}
