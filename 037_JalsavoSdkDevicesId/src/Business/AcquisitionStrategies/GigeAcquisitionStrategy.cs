/*
 * Finds a GigE camera whose user name matches the requested serial number and opens it for 12-bit
 * mono capture with 16-bit (2 bytes per pixel) output, both axes flipped and auto exposure off. It
 * then starts continuous streaming. The camera service pushes each frame to HandleFrameReceived,
 * which swaps it into a shared buffer under a lock. AcquireImageAsync returns a copy of whatever
 * frame arrived last. Connect must succeed before the other calls can use the camera; Disconnect
 * waits for acquisition to stop before stopping and closing the device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyriTec;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies
{
    public class GigeAcquisitionStrategy : IImageAcquisitionStrategy
    {
        #region Private Members

        /// <summary>
        /// Resolved from the container when the instance is created, so the camera service must
        /// already be registered by then.
        /// </summary>
        private readonly IIdsCameraService _idsCameraService = Ioc.Resolve<IIdsCameraService>();
        /// <summary>
        /// Set by Connect to the matched camera and used by every later call; stays null until a
        /// match is found, which CloseCamera checks before touching the device.
        /// </summary>
        private CameraContainer _cameraDevice;
        private int _frames;
        /// <summary>
        /// Holds only the newest frame reference; earlier frames are dropped when the callback
        /// replaces it, and it is null until the first frame arrives.
        /// </summary>
        private byte[] _rawImageBuffer;
        private readonly Lock _rawImageBufferLock = new();
        private System.Timers.Timer _timer = new System.Timers.Timer(1000);


        #endregion

        #region IImageAcquisitionStrategy implementation

        public async Task<bool> Connect(string serialNumber)
        {
            try
            {
                string cameraNameToFind = serialNumber;
                var cameras = _idsCameraService.GetAvailableCameras(new[] { "GEV", "GigE" });
                CameraContainer cameraDevice = null;
                foreach (var camera in cameras)
                {
                    // Compares the camera's user name, not a hardware property, ignoring case; the
                    // first match in enumeration order wins.
                    if (string.Equals(camera.UserName, cameraNameToFind, StringComparison.OrdinalIgnoreCase))
                    {
                        _cameraDevice = camera;
                        cameraDevice = camera;
                        break;
                    }
                }

                // The local tracks whether this search matched, because _cameraDevice may still
                // hold a camera from an earlier Connect.
                if (cameraDevice is null)
                {
                    throw new DeviceConnectException(DeviceSdkErrorCodes.ConnectException, "Unable to find camera with serial number '" + cameraNameToFind + "'.");
                }

                await OpenCamera().ConfigureAwait(true);
                RLog.Info("Connected Instrument Sn: " + serialNumber);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Error Connecting to Instrument Sn: " + serialNumber);
                // Any failure, including no match, closes whatever was opened and reports false
                // instead of throwing to the caller.
                await Disconnect().ConfigureAwait(true);
                return false;
            }

            return true;
        }

        public async Task Disconnect()
        {
            await CloseCamera().ConfigureAwait(true);

        }

        public Task<CameraContainer> GetCameraInfo()
        {
            return Task.FromResult(_cameraDevice);
        }

        public Task SetIntegrationTime(CameraContainer cameraInfo, double value)
        {
            _idsCameraService.SetIntegrationTime(_cameraDevice, (float)value);
            // The device receives the value as float while the record keeps it truncated to int,
            // e.g. 1500.7 sets the device to 1500.7 and stores 1500; the device call targets
            // _cameraDevice, not the passed cameraInfo.
            cameraInfo.IntegrationTime = (int)value;
            return Task.CompletedTask;
        }

        #endregion

        #region Private Functions

        private Task OpenCamera()
        {
            _idsCameraService.OpenCamera(_cameraDevice);
            // The pixel format and output settings are applied before StartCamera so the first
            // delivered frame already uses 2 bytes per pixel.
            _idsCameraService.SetCameraImageFormat(_cameraDevice,
                peak.ipl.PixelFormatName.Mono12);
            _cameraDevice.ImageOutputFormat = OutputImageFormat.U16;
            _cameraDevice.ImageOutputBytesPerPixel = 2;
            _idsCameraService.FlipXAxis(_cameraDevice, true);
            _idsCameraService.FlipYAxis(_cameraDevice, true);
            _idsCameraService.ToggleAutoExposure(_cameraDevice, false);
            // Registers HandleFrameReceived as the frame callback; FrameAcquisition then begins
            // delivering frames to it.
            _idsCameraService.StartCamera(_cameraDevice, HandleFrameReceived);
            _idsCameraService.FrameAcquisition(_cameraDevice);
            return Task.CompletedTask;
        }

        private async Task CloseCamera()
        {
            _timer.Stop();
            if (_cameraDevice == null)
            {
                return;
            }

            // Status is compared as an exact, case-sensitive string.
            if (_cameraDevice.Status == "Running")
            {
                // Acquisition must finish before StopCamera unregisters the callback, so no frame
                // arrives mid-teardown.
                await _idsCameraService.WaitForFrameAcquisitionToStop(_cameraDevice);
                _idsCameraService.StopCamera(_cameraDevice, HandleFrameReceived);
            }

            // A device already reported as closed is not closed a second time.
            if (_cameraDevice.Status != "Closed")
            {
                _idsCameraService.CloseCamera(_cameraDevice);
            }
   
        }

        private void HandleFrameReceived(CameraContainer camera, byte[] frameData)
        {
            // Same lock as AcquireImageAsync, so a reader never sees the field change while
            // copying.
            using var scope = _rawImageBufferLock.EnterScope();
            _rawImageBuffer = frameData;
        }

        public async Task<byte[]> AcquireImageAsync()
        {
            return  await Task.Run(() =>
            {
                byte[] arr;
                using (var scope = _rawImageBufferLock.EnterScope())
                {
                    // ToArray copies under the lock, so the caller's array is unaffected when
                    // later frames replace the field; returns null if no frame has arrived yet.
                    arr = _rawImageBuffer?.ToArray();
                }

                return arr;
            });
        }

        #endregion
    }
}
