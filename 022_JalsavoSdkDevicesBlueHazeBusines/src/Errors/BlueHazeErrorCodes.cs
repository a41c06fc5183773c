/*
 * Blue Haze error codes. Values are implicit from zero, so inserting a member shifts every later
 * value.
 */
namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Errors;

public enum BlueHazeErrorCodes : int
{
	E130CalibrationNotFound,
	E131MeasurementNotFound,
	E132AnalyserAxesNotCalibrated,
	E133InvalidParameter,
	E134NotConnected,
	E135LiveImageNotReady,
	E136DetectorBusy,
	BILT_BlueHazeCameraInitialisationFailed
}
