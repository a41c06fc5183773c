/*
 * Stands in for a camera without hardware. Connect creates a fixed camera record with integration
 * time 1000. AcquireImageAsync loads a TIFF from a fixed path under the application's base
 * directory, packs its rows at 2 bytes per pixel and rotates the image 180 degrees. It fills in
 * the record's dimensions and returns the result. The image is decoded once and the same array is
 * returned on later calls. Acquiring before Connect returns null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using SyriTec;
using peak.core;

namespace Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies
{
    internal class MockAcquisitionStrategy : IImageAcquisitionStrategy
    {
        #region Private Members

        private CameraContainer _cameraDevice;
        /// <summary>
        /// Path of the image already decoded; matching _mockFilePath means _lastMockImageBytes can
        /// be returned without reading the file again.
        /// </summary>
        private string _lastMockFilePath;
        private byte[] _lastMockImageBytes;

        private readonly string _mockFilePath;

        #endregion

        #region Constructor

        public MockAcquisitionStrategy()
        {
            _lastMockFilePath = string.Empty;
            _mockFilePath = Path.Combine(AppContext.BaseDirectory, "UI", "Resources", "Images", "MockLiveView", "TEST_Tare_Image.tiff");
        }

        #endregion

        #region IImageAcquisitionStrategy implementation

        public Task<bool> Connect(string serialNumber)
        {

            Console.WriteLine("MockAcquisitionStrategy.Connect(" + serialNumber + ")");
            // A new record replaces any earlier one; its width and height stay unset until the
            // first AcquireImageAsync.
            _cameraDevice = new CameraContainer("MockSerial123", "MockModel", null)
            {
                IntegrationTime = 1000
            };

            return Task.FromResult(true);
        }

        public Task Disconnect()
        {
            Console.WriteLine("MockAcquisitionStrategy.Disconnect()");

            return Task.CompletedTask;
        }

        public Task<CameraContainer> GetCameraInfo()
        {

            Console.WriteLine("MockAcquisitionStrategy.GetCameraInfo()");
            return Task.FromResult(_cameraDevice);
        }

        public Task SetIntegrationTime(CameraContainer cameraInfo, double value)
        {
            Console.WriteLine("MockAcquisitionStrategy.SetIntegrationTime(" + value + ")");

            // Integration time is only logged; neither the camera record nor the image changes.
            return Task.CompletedTask;
        }

        public async Task<byte[]> AcquireImageAsync()
        {
            Console.WriteLine("MockAcquisitionStrategy.AcquireImageAsync()");

            if (_cameraDevice == null)
            {
                return null;
            }

            // Returns the cached array itself, not a copy, so every caller shares it.
            if (_mockFilePath.Equals(_lastMockFilePath))
            {
                return _lastMockImageBytes;
            }
            _lastMockFilePath = _mockFilePath;

            using Tiff image = Tiff.Open(_mockFilePath, "r");

            if (image == null)
            {
                throw new InvalidOperationException($"Could not open mock image \"{_mockFilePath}\" as a TIFF.");
            }

            int width = image.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = image.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            // Stride is the file's byte length per row and may exceed width * 2; only the first
            // width * 2 bytes of each row are kept.
            int stride = image.ScanlineSize();
            byte[] imageBytesTiff = new byte[width * height * 2];
            byte[] scanlineInTiff = new byte[stride];

            for (int i = 0; i < height; i++)
            {
                if (!image.ReadScanline(scanlineInTiff, i))
                {
                    throw new InvalidOperationException($"Could not read scanline {i} of mock image \"{_mockFilePath}\".");
                }

                // Rows are packed back to back, e.g. width 640 puts row 3 at offset 3 * 640 * 2 =
                // 3840.
                Array.Copy(scanlineInTiff, 0, imageBytesTiff, i * width * 2, width * 2);
            }

            _cameraDevice.CameraWidth = width;
            _cameraDevice.CameraHeight = height;
            _cameraDevice.CameraBitsPerPixel = 16;
            _cameraDevice.CameraBytesPerPixel = 2;

            byte[] finalImageBytes = ImageProcessing.RotateImage180(imageBytesTiff, width, height);
            _lastMockImageBytes = finalImageBytes;
            return finalImageBytes;
        }

        #endregion
    }
}
