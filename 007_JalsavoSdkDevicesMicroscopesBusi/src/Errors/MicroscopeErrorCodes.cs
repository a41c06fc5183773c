namespace Jalsavo.Sdk.Devices.Microscopes.Business.Errors;

/// <summary>Microscope error codes (E73–E80), in declaration order.</summary>
public enum MicroscopeErrorCodes
{
    /// <summary>No camera was found for the requested capture source.</summary>
    E73CameraNotFound,

    /// <summary>The camera is already in use by another capture session.</summary>
    E74CameraBusy,

    /// <summary>The camera could not be initialized for capture.</summary>
    E75CameraInitializationFailed,

    /// <summary>The camera returned no frames.</summary>
    E76NoFramesFromCamera,

    /// <summary>The camera does not support the requested capture format.</summary>
    E77RequestedFormatNotSupported,

    /// <summary>The requested camera control is not supported by the device.</summary>
    E78CameraControlNotSupported,

    /// <summary>No scale calibration data was found for the capture source.</summary>
    E79ScaleCalibrationNotFound,

    /// <summary>The requested capture or image source is not recognised.</summary>
    E80UnknownImageSource
}
