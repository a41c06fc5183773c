/*
 * Wraps the peak camera library to find cameras, open them, set features through their node maps
 * and stream frames, keeping each camera's handles and settings in a CameraContainer. The expected
 * order is OpenCamera, StartCamera, FrameAcquisition, then StopCamera or
 * WaitForFrameAcquisitionToStop, and finally CloseCamera. StartCamera sets the Running status that
 * FrameAcquisition's background loop requires, and StopCamera clears it. Start, stop and close
 * share a static lock, and frames reach subscribers through one service-wide event. A separate
 * Windows path lists USB devices through WMI and runs an elevated executable to change their
 * driver.
 */
using System.Buffers;
using System.Management;
using peak;
using peak.core;
using System.Threading;
using System.Threading.Tasks;
using peak.core.nodes;
using peak.ipl;
using Buffer = peak.core.Buffer;

namespace SyriTec
{
    /// <summary>
    /// Stored in CameraContainer.Status by name through ToString, so the text written by
    /// StartCamera is what FrameAcquisition's loop checks.
    /// </summary>
    public enum CameraStatus
    {
        Unknown,
        Open,
        Closed,
        Running
    }

    public sealed class IdsCameraService : IIdsCameraService
    {
        /// <summary>
        /// Pixel format code that GetCameraImageFormat treats like Mono12, as 12 bits stored in 2
        /// bytes.
        /// </summary>
        private const PixelFormatName Custom12BitPixelFormat = (PixelFormatName)0x4000001F;

        /// <summary>
        /// Static, so StartCamera, StopCamera and CloseCamera are serialized across every service
        /// instance and every camera, not per camera.
        /// </summary>
        static readonly object _cameraLock = new object();
        /// <summary>
        /// Both fields are replaced by each FrameAcquisition call. WaitForFrameAcquisitionToStop
        /// cancels the current source and awaits the completion source, which the loop sets when it
        /// exits.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private TaskCompletionSource<bool>? _frameAcquisitionCompletionSource;

        public delegate void FrameReceivedHandler(CameraContainer camera, byte[] frameData);

        public IdsCameraService()
        {
            // Runs once per service instance, before any DeviceManager call in
            // GetAvailableCameras.
            Library.Initialize();
        }

        /// <summary>
        /// Refreshes the device list and returns one container for each openable device whose
        /// transport layer type passes the filter. A null filter accepts every openable device.
        /// </summary>
        public List<CameraContainer> GetAvailableCameras(string[]? transportLayerFilter = null)
        {
            List<CameraContainer> availableCameras = new List<CameraContainer>();
            DeviceManager deviceManager = DeviceManager.Instance();
            deviceManager.Update();

            var deviceCount = deviceManager.Devices().Count;
            for (var i = 0; i < deviceCount; i++)
            {
                DeviceDescriptor idsDescriptor = deviceManager.Devices()[i];
                if (idsDescriptor.IsOpenable())
                {
                    var idsContainter = new CameraContainer(idsDescriptor.UserDefinedName(),
                        idsDescriptor.ModelName(),
                        idsDescriptor);

                    var tlType = idsDescriptor.TLType();

                    if (transportLayerFilter == null || transportLayerFilter.ToList().Contains(tlType))
                    {
                        // Only "GEV" or "GigE" count as GigE; every other transport layer type is
                        // recorded as Usb.
                        var isGigE = tlType == "GEV" || tlType == "GigE";
                        idsContainter.InterfaceType = isGigE ? DriverType.GigE : DriverType.Usb;

                        if (isGigE)
                        {
                            Device? device = null;
                            try
                            {
                                // Opens the device read-only just long enough to read its address
                                // nodes. On any failure both values stay null, and the handle is
                                // disposed in either case.
                                device = idsDescriptor.OpenDevice(DeviceAccessType.ReadOnly);
                                NodeMap deviceNodeMap = device.RemoteDevice().NodeMaps()[0]; 
                                var ipAddressNode = deviceNodeMap.FindNode<IntegerNode>("GevCurrentIPAddress");
                                var portNode = deviceNodeMap.FindNode<IntegerNode>("GevSCPHostPort");

                                // IpAddress holds the node's integer value as decimal text, not
                                // dotted notation.
                                idsContainter.IpAddress = ipAddressNode?.Value().ToString();
                                idsContainter.Port = portNode != null ? (int?)portNode.Value() : (int?)null;
                            }
                            catch
                            {
                                idsContainter.IpAddress = null;
                                idsContainter.Port = null;
                            }
                            finally
                            {
                                device?.Dispose();
                            }
                        }

                        availableCameras.Add(idsContainter);
                    }
                }
            }

            return availableCameras;
        }

        /// <summary>
        /// Returns 0 on success. It returns -1 when the device is not openable, has no data stream,
        /// or any step throws, for example when GetCameraImageFormat rejects an unlisted pixel
        /// format.
        /// </summary>
        public int OpenCamera(CameraContainer idsDevice)
        {
            try
            {
                if (!idsDevice.DeviceDescriptor.IsOpenable())
                    return -1;

                idsDevice.DeviceHandle = idsDevice.DeviceDescriptor.OpenDevice(DeviceAccessType.Control);

                if (idsDevice.DeviceHandle != null)
                {
                    var dataStreams = idsDevice.DeviceHandle.DataStreams();

                    if (dataStreams.Count == 0)
                        return -1;

                    // Binds the first data stream and the first remote node map. Every later call
                    // on this container uses these.
                    idsDevice.DataStream = dataStreams[0].OpenDataStream();
                    idsDevice.NodeMap = idsDevice.DeviceHandle.RemoteDevice().NodeMaps()[0];

                    // Defaults are exposure 1000 in the ExposureTime node's units, continuous
                    // acquisition, trigger off and Software as trigger source. With these, a later
                    // SetTriggerMode(true) makes FrameAcquisition fire TriggerSoftware for each
                    // frame.
                    SetIntegrationTime(idsDevice, 1000);
                    var width = idsDevice.NodeMap.FindNode<IntegerNode>("Width");
                    idsDevice.CameraWidth = (int)width.Value();
                    var height = idsDevice.NodeMap.FindNode<IntegerNode>("Height");
                    idsDevice.CameraHeight = (int)height.Value();
                    idsDevice.NodeMap.FindNode<EnumerationNode>("AcquisitionMode").SetCurrentEntry("Continuous");
                    SetTriggerMode(idsDevice, false);
                    idsDevice.NodeMap.FindNode<EnumerationNode>("TriggerSource").SetCurrentEntry("Software");

                    GetCameraImageFormat(idsDevice);

                    // For example, 1920 x 1080 gives 2,073,600 pixels.
                    idsDevice.CameraPixelCount = idsDevice.CameraWidth * idsDevice.CameraHeight;
                    var payloadSize =
                        System.Convert.ToUInt32(idsDevice.NodeMap.FindNode<IntegerNode>("PayloadSize").Value());
                    // Announces and queues the minimum buffer count the stream requires, each
                    // PayloadSize bytes, so frames have somewhere to land once acquisition starts.
                    // SetCameraImageFormat repeats this after a format change.
                    var bufferCountMax = idsDevice.DataStream.NumBuffersAnnouncedMinRequired();

                    for (var i = 0; i < bufferCountMax; i++)
                    {
                        var buffer = idsDevice.DataStream.AllocAndAnnounceBuffer(payloadSize, IntPtr.Zero);
                        idsDevice.DataStream.QueueBuffer(buffer);
                    }
                }

                idsDevice.Status = CameraStatus.Open.ToString();
            }
            catch (Exception exception)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Tears down in dependency order: stop grabbing, discard pending buffers, revoke every
        /// announced buffer, then dispose the stream before the device it came from. Status becomes
        /// Closed only if every step completes.
        /// </summary>
        public void CloseCamera(CameraContainer idsCameraDevice)
        {
            lock (_cameraLock)
            {
                try
                {
                    if (idsCameraDevice.DataStream != null &&
                        idsCameraDevice.DataStream.IsGrabbing())
                    {
                        idsCameraDevice.DataStream.StopAcquisition();
                    }

                    if (idsCameraDevice.DataStream != null)
                    {
                        idsCameraDevice.DataStream.Flush(DataStreamFlushMode.DiscardAll);

                        foreach (var buffer in idsCameraDevice.DataStream.AnnouncedBuffers())
                        {
                            idsCameraDevice.DataStream.RevokeBuffer(buffer);
                        }
                    }


                    idsCameraDevice.DataStream?.Dispose();
                    idsCameraDevice.DeviceHandle?.Dispose();
                    idsCameraDevice.Status = CameraStatus.Closed.ToString();
                }
                catch (Exception exception)
                {
                }
            }
        }

        /// <summary>
        /// Locks transport-layer parameters, starts the host data stream before sending
        /// AcquisitionStart so queued buffers are ready for the first frame, and waits for the
        /// command to finish. Returns 0, or -1 if any step throws.
        /// </summary>
        public int StartCamera(CameraContainer idsCameraDevice, FrameReceivedHandler frameReceivedHandler)
        {
            lock (_cameraLock)
            {
                try
                {
                    idsCameraDevice.NodeMap?.FindNode<IntegerNode>("TLParamsLocked").SetValue(1);
                    idsCameraDevice.DataStream?.StartAcquisition();
                    idsCameraDevice.NodeMap?.FindNode<CommandNode>("AcquisitionStart").Execute();
                    idsCameraDevice.NodeMap?.FindNode<CommandNode>("AcquisitionStart").WaitUntilDone();

                    idsCameraDevice.Status = CameraStatus.Running.ToString();
                    // OnFrameReceived is shared by the whole service, so this handler also
                    // receives frames from any other camera whose loop runs here.
                    OnFrameReceived += frameReceivedHandler;
                    return 0;
                }
                catch (Exception exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Reverses StartCamera. It unsubscribes first so no further frames reach the handler, then
        /// stops the stream and the camera and unlocks TLParamsLocked. Setting Status back to Open
        /// ends FrameAcquisition's loop at its next check. Returns 0, or -1 on an exception.
        /// </summary>
        public int StopCamera(CameraContainer idsCameraDevice, FrameReceivedHandler frameReceivedHandler)
        {
            lock (_cameraLock)
            {
                try
                {
                    OnFrameReceived -= frameReceivedHandler;
                    idsCameraDevice.DataStream?.StopAcquisition();
                    idsCameraDevice.NodeMap?.FindNode<CommandNode>("AcquisitionStop").Execute();
                    idsCameraDevice.NodeMap?.FindNode<CommandNode>("AcquisitionStop").WaitUntilDone();
                    idsCameraDevice.NodeMap?.FindNode<IntegerNode>("TLParamsLocked").SetValue(0);
                    idsCameraDevice.Status = CameraStatus.Open.ToString();
                    return 0;
                }
                catch (Exception exception)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Cancels the token of the latest FrameAcquisition loop and waits until its finally block
        /// sets the completion source. Exceptions are written to the console, not rethrown.
        /// </summary>
        public async Task WaitForFrameAcquisitionToStop(CameraContainer camera)
        {
            try
            {
                await _cancellationTokenSource?.CancelAsync()!;
                await _frameAcquisitionCompletionSource?.Task!;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Raised on the acquisition task's thread with the camera and a newly allocated byte array
        /// holding the converted frame.
        /// </summary>
        public event FrameReceivedHandler OnFrameReceived;

        /// <summary>
        /// Starts a background task that pulls frames until the token is cancelled or Status stops
        /// being "Running", and returns at once. Call it after StartCamera, or the loop ends before
        /// its first frame.
        /// </summary>
        public void FrameAcquisition(CameraContainer idsCameraDevice)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _frameAcquisitionCompletionSource = new TaskCompletionSource<bool>();

            var token = _cancellationTokenSource.Token;

            // run the acquisition loop in a background task
            Task.Run(() =>
            {
                try
                {
                    var triggerMode =
                        idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("TriggerMode")!;

                    var triggerSource =
                        idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("TriggerSource")!;
                    
                    // Read once when the task starts, so a later SetTriggerMode takes effect only
                    // on the next FrameAcquisition call. Soft triggering needs TriggerMode On and
                    // TriggerSource Software; OpenCamera leaves the mode Off, giving free-running
                    // capture.
                    var isSoftTriggered = triggerMode?.CurrentEntry().StringValue() == "On" &&
                        triggerSource?.CurrentEntry().StringValue() == "Software";

                    while (!token.IsCancellationRequested && idsCameraDevice.Status == "Running")
                    {
                        Buffer? buffer = null;
                        var bufferQueued = false;
                        try
                        {
                            if (isSoftTriggered)
                            {
                                idsCameraDevice.NodeMap?.FindNode<CommandNode>("TriggerSoftware")?.Execute();
                            }

                            // Waits up to 3000 ms for a filled buffer. A TimeoutException is
                            // caught below so the loop re-checks cancellation and status. A null
                            // buffer, which happens when there is no data stream, loops again.
                            buffer = idsCameraDevice.DataStream?.WaitForFinishedBuffer(3000);
                            
                            if (buffer == null)
                            {
                                continue;
                            }

                            byte[] imageData;

                            // Wraps the buffer's memory as a peak.ipl image, casting the buffer's
                            // pixel format code to the PixelFormatName of the same value.
                            using (var resultImage = new peak.ipl.Image((peak.ipl.PixelFormat)(PixelFormatName)(int)buffer.PixelFormat(),
                                buffer.BasePtr(),
                                buffer.Size(),
                                buffer.Width(),
                                buffer.Height()))
                            {
                                peak.ipl.Image? outputImage;
                                // Raw passes the camera's format through. Each other choice reuses
                                // the image when the buffer already has that format and converts
                                // otherwise; for example, a BayerRG8 buffer with Bgr8 output is
                                // converted to BGR8.
                                switch (idsCameraDevice.ImageOutputFormat)
                                {
                                    case OutputImageFormat.Raw:
                                        outputImage = resultImage;
                                        break;
                                    case OutputImageFormat.Mono8:
                                        outputImage = (int)buffer.PixelFormat() == (int)PixelFormatName.Mono8
                                            ? resultImage
                                            : resultImage.ConvertTo(PixelFormatName.Mono8);
                                        break;
                                    case OutputImageFormat.Mono12:
                                        outputImage = (int)buffer.PixelFormat() == (int)PixelFormatName.Mono12
                                            ? resultImage
                                            : resultImage.ConvertTo(PixelFormatName.Mono12);
                                        
                                        break;
                                    case OutputImageFormat.Bgr8:
                                        outputImage = (int)buffer.PixelFormat() == (int)PixelFormatName.BGR8
                                            ? resultImage
                                            : resultImage.ConvertTo(PixelFormatName.BGR8);
                                        break;
                                    case OutputImageFormat.Rgb8:
                                        outputImage = (int)buffer.PixelFormat() == (int)PixelFormatName.RGB8
                                            ? resultImage
                                            : resultImage.ConvertTo(PixelFormatName.RGB8);
                                        break;
                                    default:
                                        throw new NotSupportedException(
                                            $"Image output format {idsCameraDevice.ImageOutputFormat} is not supported.");
                                }
                                
                                // A null output ends the whole background task, not just this
                                // frame. The outer finally still signals completion.
                                if (outputImage == null)
                                {
                                    return;
                                }
                                
                                // Bytes per pixel are storage bits divided by 8 in integer
                                // arithmetic. For BGR8, 24 / 8 = 3, so a 1920 x 1080 frame needs
                                // 1920 * 1080 * 3 = 6,220,800 bytes.
                                idsCameraDevice.ImageOutputBytesPerPixel =
                                    (int)(outputImage.PixelFormat().NumStorageBitsPerPixel() / 8);

                                var imageByteSize = (int)(outputImage.Width() * outputImage.Height() *
                                                          (outputImage.PixelFormat().NumStorageBitsPerPixel() / 8));

                                imageData = new byte[imageByteSize];

                                // Copies into a managed array so subscribers hold data that
                                // outlives the disposed images and the re-queued buffer.
                                System.Runtime.InteropServices.Marshal.Copy(outputImage.Data(), imageData, 0,
                                    imageByteSize);

                                // Only a converted image is disposed here; resultImage belongs to
                                // the using block, so disposing it again is skipped when no
                                // conversion happened.
                                if (!ReferenceEquals(outputImage, resultImage))
                                {
                                    outputImage.Dispose();
                                }
                            }

                            // Re-queue the buffer if your DataStream requires it
                            idsCameraDevice.DataStream?.QueueBuffer(buffer);
                            // The buffer is re-queued before subscribers run, so the camera can
                            // refill it while handlers work on the copy. The flag stops the catch
                            // block from queueing it a second time.
                            bufferQueued = true;
                            
                            OnFrameReceived?.Invoke(idsCameraDevice, imageData);
                        }
                        catch (TimeoutException)
                        {
                            // no data within the timeout, just re-loop and check cancellation
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                            // After any other error, the buffer is re-queued if it was not
                            // already, so a failed frame does not take a buffer out of
                            // circulation. A failed re-queue is only logged.
                            if (buffer != null && !bufferQueued)
                            {
                                try
                                {
                                    idsCameraDevice.DataStream?.QueueBuffer(buffer);
                                }
                                catch (Exception requeueException)
                                {
                                    Console.WriteLine(requeueException);
                                }
                            }
                        }
                        finally
                        {
                            buffer?.Dispose();
                        }
                    }
                }
                finally
                {
                    // signal that acquisition stopped
                    _frameAcquisitionCompletionSource?.SetResult(true);
                }
            }, token);
        }

        public void SetTriggerMode(CameraContainer idsCameraDevice, bool value)
        {
            // Does nothing when the node map or the TriggerMode node is missing.
            var triggerModeNode = idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("TriggerMode");
            var triggerModeValue = value ? "On" : "Off";
            triggerModeNode?.SetCurrentEntry(triggerModeValue);
        }

        /// <summary>
        /// Writes ExposureTime, then reads it back, so IntegrationTime holds the value the camera
        /// reports rather than the requested one.
        /// </summary>
        public void SetIntegrationTime(CameraContainer idsCameraDevice, float value)
        {
            idsCameraDevice.NodeMap?.FindNode<FloatNode>("ExposureTime").SetValue(value);
            var exposureTimeValue = idsCameraDevice.NodeMap?.FindNode<FloatNode>("ExposureTime").Value();
            if (exposureTimeValue != null) idsCameraDevice.IntegrationTime = exposureTimeValue.Value;
        }

        /// <summary>
        /// Caps the free-running frame rate at the request, or at the camera's maximum for the
        /// current exposure when that is lower. Returns the rate the camera took, or null when
        /// the camera has no frame-rate node.
        /// </summary>
        public double? SetFrameRateLimit(CameraContainer idsCameraDevice, double framesPerSecond)
        {
            var frameRateNode = idsCameraDevice.NodeMap?.FindNode<FloatNode>("AcquisitionFrameRate");
            if (frameRateNode == null)
            {
                return null;
            }

            // Example: a request of 60 with a node maximum of 42.5 writes 42.5, and the read-back
            // value is returned.
            frameRateNode.SetValue(Math.Min(framesPerSecond, frameRateNode.Maximum()));
            return frameRateNode.Value();
        }

        public void SetCameraName(CameraContainer idsCameraDevice, string value)
        {
            // Renames the device on the camera and mirrors the new name into UserName for binding.
            idsCameraDevice.NodeMap?.FindNode<StringNode>("DeviceUserID").SetValue(value);
            idsCameraDevice.UserName = value;
        }

        /// <summary>
        /// Accepts only formats listed among the PixelFormat node's entries, compared by enum name,
        /// and throws NotSupportedException otherwise. After setting the entry, it refreshes
        /// CameraBitsPerPixel and CameraBytesPerPixel.
        /// </summary>
        public void SetCameraImageFormat(CameraContainer idsCameraDevice, peak.ipl.PixelFormatName cameraImageFormat)
        {
            var pixelFormatNode = idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("PixelFormat");
            if (pixelFormatNode == null)
            {
                throw new InvalidOperationException("PixelFormat node not found.");
            }

            var pixelFormats = pixelFormatNode.Entries()
                .Select(entry => entry.StringValue())
                .ToList();

            if (!pixelFormats.Contains(cameraImageFormat.ToString()))
            {
                throw new NotSupportedException($"Camera does not support the specified pixel format: {cameraImageFormat}");
            }

            pixelFormatNode.SetCurrentEntry(cameraImageFormat.ToString());
            GetCameraImageFormat(idsCameraDevice);

            var dataStream = idsCameraDevice.DataStream;
            if (dataStream != null)
            {
                // PayloadSize can change with the pixel format, so all buffers announced for the
                // old format are discarded and revoked. New ones are then announced at the current
                // size, as in OpenCamera.
                dataStream.Flush(DataStreamFlushMode.DiscardAll);
                foreach (var oldBuffer in dataStream.AnnouncedBuffers())
                {
                    dataStream.RevokeBuffer(oldBuffer);
                }

                var payloadSize =
                    System.Convert.ToUInt32(idsCameraDevice.NodeMap!.FindNode<IntegerNode>("PayloadSize").Value());
                var bufferCountMax = dataStream.NumBuffersAnnouncedMinRequired();
                for (var i = 0; i < bufferCountMax; i++)
                {
                    var newBuffer = dataStream.AllocAndAnnounceBuffer(payloadSize, IntPtr.Zero);
                    dataStream.QueueBuffer(newBuffer);
                }
            }
        }

        /// <summary>
        /// Parses the current PixelFormat entry name into PixelFormatName and records its depth.
        /// Storage is rounded up to whole bytes, so a 12-bit format takes 2 bytes. A missing node,
        /// an unparsable name or an unlisted format throws NotSupportedException, which makes
        /// OpenCamera return -1.
        /// </summary>
        private static void GetCameraImageFormat(CameraContainer idsCameraDevice)
        {

            var pixelFormat =
                idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("PixelFormat")?.CurrentEntry() ??
                throw new NotSupportedException($"PixelFormat entry is not available.");
            
            var imageFormatSuccess = Enum.TryParse(pixelFormat.StringValue(),
                out peak.ipl.PixelFormatName imageFormat);

            if (imageFormatSuccess == false)
            {
                throw new NotSupportedException($"Pixel Format: {pixelFormat.StringValue()} is not supported.");
            }

            switch (imageFormat)
            {
                case PixelFormatName.Mono8:
                case PixelFormatName.BayerBG8:
                case PixelFormatName.BayerGB8:
                case PixelFormatName.BayerGR8:
                case PixelFormatName.BayerRG8:
                    idsCameraDevice.CameraBitsPerPixel = 8;
                    idsCameraDevice.CameraBytesPerPixel = 1;
                    break;
                case PixelFormatName.Mono12:
                case Custom12BitPixelFormat:
                    idsCameraDevice.CameraBitsPerPixel = 12;
                    idsCameraDevice.CameraBytesPerPixel = 2;
                    break;
                case PixelFormatName.RGB8:
                case PixelFormatName.BGR8:
                    idsCameraDevice.CameraBitsPerPixel = 24;
                    idsCameraDevice.CameraBytesPerPixel = 3;
                    break;
                default:
                    throw new NotSupportedException($"Pixel Format: {imageFormat} is not supported.");
            }
        }


        /// <summary>
        /// Throws InvalidOperationException when the camera has no ReverseX node; FlipYAxis does
        /// the same with ReverseY.
        /// </summary>
        public void FlipXAxis(CameraContainer idsCameraDevice, bool value)
        {
            var reverseXNode = idsCameraDevice.NodeMap?.FindNode<BooleanNode>("ReverseX")
                               ?? throw new InvalidOperationException("ReverseX node not found.");
            
            reverseXNode.SetValue(value);
        }

        public void FlipYAxis(CameraContainer idsCameraDevice, bool value)
        {
            var reverseYNode = idsCameraDevice.NodeMap?.FindNode<BooleanNode>("ReverseY")
                               ?? throw new InvalidOperationException("ReverseY node not found.");
            
            reverseYNode.SetValue(value);
        }

        public void ToggleAutoExposure(CameraContainer idsCameraDevice, bool value)
        {
            var exposureAutoNode = idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("ExposureAuto");
            if (exposureAutoNode == null)
            {
                throw new InvalidOperationException("ExposureAuto node not found.");
            }

            // Continuous lets the camera adjust exposure on every frame; Off leaves the exposure
            // at whatever ExposureTime holds.
            exposureAutoNode.SetCurrentEntry(value ? "Continuous" : "Off");
        }

        /// <summary>
        /// Runs a one-shot auto exposure unless continuous auto exposure is already on. It blocks
        /// the calling thread, polling every 100 ms, until the camera reports an entry other than
        /// Once.
        /// </summary>
        public void TriggerAutoExposure(CameraContainer idsCameraDevice)
        {
            var exposureAutoNode = idsCameraDevice.NodeMap?.FindNode<EnumerationNode>("ExposureAuto");
            if (exposureAutoNode == null)
            {
                throw new InvalidOperationException("ExposureAuto node not found.");
            }

            if (exposureAutoNode.CurrentEntry().SymbolicValue() == "Continuous")
            {
                return;
            }
            
            exposureAutoNode.SetCurrentEntry("Once");
            
            while (exposureAutoNode.CurrentEntry().StringValue() == "Once")
            {
                Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Enumerates every Plug and Play entity through WMI on a thread-pool thread. It returns
        /// the device IDs that contain VID_1409, matched case-insensitively, and that pass the
        /// driver-provider check below.
        /// </summary>
        public async Task<List<string>> GetWmiIdsUsbCameraDevicePathsAsync()
        {
            return await Task.Run(() =>
            {
                var result = new List<string>();
                using var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity");
                
                foreach (ManagementObject device in searcher.Get())
                {
                    var deviceId = device.GetPropertyValue("DeviceID") as string;
                    
                    if (string.IsNullOrEmpty(deviceId) ||
                        !deviceId.Contains("VID_1409", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var driver = GetDriverForDevice(deviceId);
                    
                    // Keeps only devices whose signed driver comes from a provider other than the
                    // one matched here. Devices with no signed-driver record are dropped too.
                    if (string.IsNullOrEmpty(driver) || driver.Contains("IDS"))
                    {
                        continue;
                    }
                    
                    result.Add(deviceId);
                }

                return result;
            });
        }

        /// <summary>
        /// Doubles backslashes and escapes single quotes so the device ID stays one WQL string
        /// literal; for example, USB\X becomes USB\\X. Returns the first match's
        /// DriverProviderName, or null when nothing matches or the property is empty.
        /// </summary>
        static string? GetDriverForDevice(string deviceId)
        {
            // Query the Win32_PnPSignedDriver class for driver details
            var query = $"SELECT * FROM Win32_PnPSignedDriver WHERE DeviceID = '{deviceId.Replace("\\", "\\\\").Replace("'", "\\'")}'";

            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject driver in searcher.Get())
                {
                    var driverProviderName = driver.GetPropertyValue("DriverProviderName")?.ToString();
                    return driverProviderName;
                }
                
                return null;
            }
        }

        /// <summary>
        /// Only DriverType.Usb, along with its aliases INTERFACE_USB and USB3_VISION, maps to a
        /// driver name; GigE and FRONT_END_BOARD throw ArgumentOutOfRangeException. The file check
        /// runs first, so a missing executable throws FileNotFoundException for any driver type.
        /// </summary>
        public async Task SetDeviceDriverByTypeAsync(string deviceId, DriverType driverType)
        {
            // Build the full path to your Maintenance Tool under “Drivers\ids_usb_registry_recovery.exe”
            var exePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Drivers",
                "ids_usb_registry_recovery.exe"
            );
            
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException(
                    $"ids_usb_registry_recovery.exe not found at '{exePath}'.");
            }

            // Map the Enum to the string name that the EXE expects:
            var driverArg = driverType switch
            {
                DriverType.Usb => "IDS USB3 Vision Core device",
                _ => throw new ArgumentOutOfRangeException(nameof(driverType), driverType, null)
            };

            // Build the command‐line:  "<DeviceID>" "<DriverName>"
            var arguments = $"\"{deviceId.Replace("\"", "\\\"")}\" \"{driverArg}\"";

            // Double quotes inside the device ID were backslash-escaped when the arguments were
            // built, so the ID reaches the executable as one argument.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName         = exePath,
                Arguments        = arguments,
                Verb             = "runas",   // Request elevation (UAC)
                CreateNoWindow   = true,      // No console window
                UseShellExecute  = true       // Required for Verb=runas
            };

            // Kick off the process on a thread‐pool thread to avoid blocking the UI.
            await Task.Run(() =>
            {
                using var proc = new System.Diagnostics.Process { StartInfo = startInfo };
                proc.Start();
                // The returned task completes only when the executable exits, so the caller's
                // await covers the whole driver change.
                proc.WaitForExit();
            });
        }
    }

}
