using System.Threading.Tasks;
using SyriTec;

namespace Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies
{
    /// <summary>
    /// Common contract for a live camera or the stored test image. Connect is expected to come
    /// before the other calls.
    /// </summary>
    public interface IImageAcquisitionStrategy
    {
        /// <summary>
        /// Attempts to establish a connection with a camera by serial number
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        Task<bool> Connect(string serialNumber);

        /// <summary>
        /// Disconnects from the camera
        /// </summary>
        /// <returns></returns>
        Task Disconnect();

        /// <summary>
        /// Retrieves information about the camera
        /// </summary>
        /// <returns></returns>
        Task<CameraContainer> GetCameraInfo();

        /// <summary>
        /// Sets the camera integration time to the given value
        /// </summary>
        /// <param name="cameraInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task SetIntegrationTime(CameraContainer cameraInfo, double value);

        /// <summary>
        /// Retrieves a new image from the camera
        /// </summary>
        /// <returns></returns>
        Task<byte[]> AcquireImageAsync();
    }
}
