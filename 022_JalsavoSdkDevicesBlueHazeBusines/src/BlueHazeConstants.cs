/*
 * Device-class strings for real and mock detectors, plus the camera name prefix.
 */
namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

public static class BlueHazeConstants
{
	public const string DeviceClass = "blue-haze-detector";

	public const string MockDeviceClass = "blue-haze-detector-mock";

	public const string CameraNamePrefix = "BHD";
}
