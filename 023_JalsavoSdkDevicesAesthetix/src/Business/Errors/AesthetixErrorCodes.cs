using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;

public enum AesthetixErrorCodes
{
    /// <summary>
    /// Code 13 describes a scan start that is refused while another kernel runs. Its text points to
    /// 'stopscan', and a failure of that stop is described by code 14.
    /// </summary>
    [Message(13, "WPTK could not start the scan. Kernels for multiple scans can not be started" +
                 " at the same time. Wait for the Kernel(s) to finish or use the 'stopscan' method to shut down the" +
                 " kernel(s).", ErrorLevel.Error)]
#pragma warning disable AV1513
    E13UnableToStartMultipleKernelScans,
#pragma warning restore AV1513

    [Message(14, "WPTK could not stop the scan. A scan with device operation is currently running." +
                 " Shut down of the process was not allowed by the operation system. Please end the Kernel process" +
                 " manually over the task manager.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E14ErrorWhileStoppingTheScan,
#pragma warning restore AV1513

    [Message(18, "WPTK could not find the following mandatory (see Footnote 1) Windows directories /" +
                 " sub directories: Program files and / or ALLUSER PROFILE file directories.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E18HalconDirectoryNotFound,
#pragma warning restore AV1513

    [Message(19, "WPTK could not find the Kernel.(see Footnote 3)", ErrorLevel.Error)]
#pragma warning disable AV1513
    E19AesthetixExeNotFound,
#pragma warning restore AV1513

    [Message(20, "Mock Data must be provided if running a Aesthetix mock.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E20UnableToFindMockFile,
#pragma warning restore AV1513

    /// <summary>
    /// Codes 26 and 27 both concern the metricGroupKey: 26 when a given id has no mapping, and 27
    /// when no key was specified.
    /// </summary>
    [Message(26, "WPTK could not map the metric group ID given to the metricGroupKey. Use the" +
                 " getMetricGroupKey method to find out what IDs maps to what metric group keys.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E26CannotMapMetricGroupId,
#pragma warning restore AV1513

    [Message(27, "The metricGroupKey must be specified.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E27NoMetricGroupKeySpecified,
#pragma warning restore AV1513

    /// <summary>
    /// Calibration has three codes: 28 when no calibration matches the platform setup, 29 when
    /// loading exceeds the 10 seconds stated in its text, and 66 when calibration fails or is
    /// inconsistent.
    /// </summary>
    [Message(28, "WPTK could not find the correct calibration for the platform setup for a calibration dependant scan: Please run calibration for the device platform.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E28CalibrationNotFound,
#pragma warning restore AV1513

    [Message(29, "The scan was Terminated after waiting for 10 seconds for calibration data to be loaded by kernel.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E29CalibrationTimeout,
#pragma warning restore AV1513

    /// <summary>
    /// The 10-second limit exists only in this text; nothing in the enum enforces it.
    /// </summary>
    [Message(32, "WPTK could not determine that the kernel had started within 10 seconds.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E32KernelStartTimeout,
#pragma warning restore AV1513

    [Message(33, "WPTK could not update the aesthetix license with the new settings.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E33UnableToUpdateLicense,
#pragma warning restore AV1513

    /// <summary>
    /// Codes 34 to 36 cover image retrieval: a platform without image support, missing stream
    /// configuration, and a stream that was inactive at scan time.
    /// </summary>
    [Message(34, "The Aesthetix Platform does not support images.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E34ImagesNotSupported,
#pragma warning restore AV1513

    [Message(35, "Aesthetix image stream configuration is required to retrieve images.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E35AesthetixImageStreamRequired,
#pragma warning restore AV1513

    [Message(36, "Aesthetix image stream was not active at scan time.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E36ImageStreamNotActive,
#pragma warning restore AV1513

    /// <summary>
    /// Codes 38 to 41 describe measurement failures: no hardware communication, a timeout, an empty
    /// result and missing image data.
    /// </summary>
    [Message(38, "Kernel could not communicate with hardware.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E38UnableToCommunicateWithHardware,
#pragma warning restore AV1513

    [Message(39, "Device took too long to complete the measurement.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E39MeasurementTimeout,
#pragma warning restore AV1513

    [Message(40, "Device completed the measurement but returned no usable data. This is generally " +
                 "indicative of a hardware or connection issue", ErrorLevel.Error)]
#pragma warning disable AV1513
    E40DeviceReturnedEmptyResult,
#pragma warning restore AV1513

    [Message(41, "No image data received from device. Kernel may have failed", ErrorLevel.Error)]
#pragma warning disable AV1513
    E41NoImageReceived,
#pragma warning restore AV1513

    [Message(42, "Invalid image format. - PNG or RAW file not supported",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E42InvalidImageFormat,
#pragma warning restore AV1513

    /// <summary>
    /// Code 59 covers a kernel that exited before writing its result files. Code 32 differs: there,
    /// the start itself could not be confirmed within 10 seconds.
    /// </summary>
    [Message(59, "The Aesthetix kernel process exited before producing the result files. " +
                 "The kernel may have crashed or failed during startup; check the device and restart the service.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E59KernelProcessExited,
#pragma warning restore AV1513

    [Message(60, "One or more required TCP ports are unavailable (in use by another " +
                 "kernel, app, or service). Ports must be released and restarted.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E60KernelPortUnavailable,
#pragma warning restore AV1513

    [Message(66, "The device calibration failed or inconsistencies in calibration data have been found. " +
                 "Recalibrate the device with accurate reference standards as described in the operating manuals and retry.",
        ErrorLevel.Error)]
#pragma warning disable AV1513
    E66CalibrationFailed,
#pragma warning restore AV1513

    /// <summary>
    /// Code 72 is for a device that is not detected at all, whereas code 92 is for a calibration
    /// target the device could not detect or identify.
    /// </summary>
    [Message(72, "The Aesthetix device was not detected.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E72DeviceNotDetected,
#pragma warning restore AV1513

    /// <summary>
    /// As the last member it has no trailing comma, so adding a member after it requires one.
    /// </summary>
    [Message(92, "The Aesthetix calibration target could not be detected or identified. " +
                 "Ensure the calibration standard is present and in focus, then retry.", ErrorLevel.Error)]
#pragma warning disable AV1513
    E92InvalidCalibrationTarget
#pragma warning restore AV1513
}
