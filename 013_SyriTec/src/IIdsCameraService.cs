/*
 * Declares a camera service that works on CameraContainer objects: it lists available cameras,
 * optionally by transport layer, opens and closes them, starts and stops frame acquisition with a
 * FrameReceivedHandler callback, changes capture settings such as trigger mode, exposure, frame
 * rate, pixel format and flipping, and looks up USB device paths and sets device drivers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyriTec
{
    public interface IIdsCameraService
    {
        List<CameraContainer> GetAvailableCameras(string[]? transportLayerFilters = null);
        int OpenCamera(CameraContainer idsDevice);
        void CloseCamera(CameraContainer idsCameraDevice);
        /// <summary>
        /// Takes the same delegate type as StopCamera, so a caller can hand back the handler it
        /// passed here.
        /// </summary>
        int StartCamera(CameraContainer idsCameraDevice, IdsCameraService.FrameReceivedHandler frameReceivedHandler);
        int StopCamera(CameraContainer idsCameraDevice, IdsCameraService.FrameReceivedHandler frameReceivedHandler);
        /// <summary>
        /// Returns a Task, so callers can await the end of acquisition for this camera instead of
        /// blocking.
        /// </summary>
        Task WaitForFrameAcquisitionToStop(CameraContainer camera);
        void FrameAcquisition(CameraContainer idsCameraDevice);
        void SetTriggerMode(CameraContainer idsCameraDevice, bool value);
        void SetIntegrationTime(CameraContainer idsCameraDevice, float value);
        double? SetFrameRateLimit(CameraContainer idsCameraDevice, double framesPerSecond);
        void SetCameraName(CameraContainer idsCameraDevice, string value);
        void SetCameraImageFormat(CameraContainer idsCameraDevice, peak.ipl.PixelFormatName cameraImageFormat);
        void FlipXAxis(CameraContainer idsCameraDevice, bool value);
        void FlipYAxis(CameraContainer idsCameraDevice, bool value);
        void ToggleAutoExposure(CameraContainer idsCameraDevice, bool value);
        void TriggerAutoExposure(CameraContainer idsCameraDevice);
        Task<List<string>> GetWmiIdsUsbCameraDevicePathsAsync();
        Task SetDeviceDriverByTypeAsync(string deviceId, DriverType driverType);
    }
}
