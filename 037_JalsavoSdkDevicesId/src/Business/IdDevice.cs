/*
 * Drives a camera-based device that measures haze, sharpness, clarity, waviness and transmission
 * over fixed regions of interest (ROIs) in captured frames. Connect chooses an image acquisition
 * strategy and reads the camera info, and every later call that captures, sets exposure or
 * disconnects goes through that strategy. A tare run stores per-ROI reference data on the device,
 * and measurements need all four tare arrays before they produce results. A measurement averages
 * the per-frame, per-ROI results and rounds them, then combines the outer and centre ROI groups
 * into the overall values. Configuration holds a dark value and ASTM correction points, is
 * exchanged as versioned, validated JSON, and marks the device as configured. Each captured frame
 * is rotated into the shared ImageProcessing.MeasurementImageBuffer, which every tare or
 * measurement frame overwrites.
 */
using Newtonsoft.Json;
using SyriTec;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Helpers;
using Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies;
using Jalsavo.Sdk.Devices.Id.Business.Converters;
using Jalsavo.Sdk.Devices.Id.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsavo.Sdk.Devices.Id.Business
{
    /// <summary>
    /// Device implementation for the base ConnectedDevice contract; most overrides here either
    /// drive the camera through the acquisition strategy or describe the commands and triggers that
    /// ExecuteCommand and ExecuteMeasurement accept.
    /// </summary>
    public class IdDevice : ConnectedDevice
    {
        #region Constants

        /// <summary>
        /// Null until Connect assigns it, and used without a null check by Disconnect, GetImage,
        /// the snapshot and capture paths, so those calls need a prior Connect.
        /// </summary>
        private IImageAcquisitionStrategy _acquisitionStrategy;
        /// <summary>
        /// Shared by export and import; Indented only changes how output is laid out, so files
        /// written here stay readable without changing what can be read back.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            Formatting = Formatting.Indented
        };
        /// <summary>
        /// The version ToConfiguration writes and the only version ApplyConfiguration accepts;
        /// raising it makes older files fail to import unless ApplyConfiguration learns to accept
        /// them.
        /// </summary>
        private const int _currentConfigurationVersion = 1;
        /// <summary>
        /// Slack for the ASTM bounds checks. For example, a last assigned value of 100.05 passes
        /// and 100.2 fails, and a first assigned value of 0.05 passes and 0.2 fails.
        /// </summary>
        private const double _astmTolerance = 0.1;
        /// <summary>
        /// Set only by a successful ApplyConfiguration. SetAstmCorrectionPoints and
        /// MeasureDarkValueAsync change values but leave this flag alone, so GetConfiguration still
        /// returns null until an import succeeds.
        /// </summary>
        private bool _configurationImported;
        #endregion

        #region Public properties
        /// <summary>
        /// Comes from an imported configuration or from MeasureDarkValueAsync, whichever ran last,
        /// and is copied into every measurement result.
        /// </summary>
        public int DarkValue { get; set; }
        /// <summary>
        /// Each row is [assigned ASTM value, raw ID value], sorted by ascending assigned value.
        /// Null is allowed and passes validation, which means no correction points are set.
        /// </summary>
        public double[][] AstmCorrectionPoints { get; set; }
        public double PixelsPerMm { get; set; }
        public int[] ImageCropData { get; set; }
        public double[] MeasurementAreaSizeData { get; set; }
        public int RoiHeight { get; set; } = 150; // Default value, can be changed by the user
        public int TransmissionRoiSize { get; set; } = 250; // Default value, can be changed by the user
        /// <summary>
        /// ROI placements copied into each result row by row through ToRow. The image processing
        /// helpers receive the whole device and may read or set these alignment properties.
        /// </summary>
        public RoiLocation[] RoiLocations { get; set; }
        public int[][] TransmissionRoiLocations { get; set; }
        /// <summary>
        /// The four Roi*TareData arrays are filled by the MetricCalculations tare methods during
        /// TareInstrumentAsync. A measurement refuses to run while any of them is null.
        /// </summary>
        public double[] RoiHazeTareData { get; set; }
        public double[][] RoiSharpnessTareData { get; set; }
        public double[][] RoiWavinessTareData { get; set; }
        public double[] RoiTransmissionTareData { get; set; }
        public CameraContainer CameraDevice;
        /// <summary>
        /// The per-ROI accumulation in TakeAMeasurementDtoAsync uses the literal indices 0 to 6 and
        /// a local roiCount of 7, so changing this count also means editing those lines.
        /// </summary>
        public static int NumberOfIdRoIs => 7;
        public static int NumberOfTransRoIs => 7;
        public int RoiWidth => 532;
        public static int RoiHeightModifier => 2;
        public static int TransmissionRoiSizeMod => 50;
        public static int GraticuleSquareSize => 4;
        /// <summary>
        /// Set to true only at the end of a tare that finished. Measurements check the tare arrays
        /// themselves and do not read this flag.
        /// </summary>
        public bool IsTared
        {
            get; set;
        }
        #endregion

        #region Configuration DTO helpers
        /// <summary>
        /// Builds the DTO that export and GetConfiguration serialize. The correction point array is
        /// passed by reference, not copied.
        /// </summary>
        private IdDeviceConfigurationDto ToConfiguration()
        {
            return new IdDeviceConfigurationDto
            {
                Version = _currentConfigurationVersion,
                DarkValue = DarkValue,
                AstmCorrectionPoints = AstmCorrectionPoints
            };
        }

        /// <summary>
        /// Checks the version first, then validates the points, and only then assigns. A rejected
        /// configuration leaves the previous DarkValue, the correction points and the imported flag
        /// as they were.
        /// </summary>
        private void ApplyConfiguration(IdDeviceConfigurationDto configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            if (configuration.Version != _currentConfigurationVersion)
            {
                throw new NotSupportedException(
                    $"Unsupported configuration version '{configuration.Version}'. Expected '{_currentConfigurationVersion}'.");
            }

            if (!TryValidateAstmCorrectionPoints(configuration.AstmCorrectionPoints, out string validationError))
            {
                throw new InvalidDataException($"Invalid ASTM correction points: {validationError}");
            }

            DarkValue = configuration.DarkValue;
            AstmCorrectionPoints = configuration.AstmCorrectionPoints;
            _configurationImported = true;
        }

        /// <summary>
        /// The device measures only once a configuration has been imported.
        /// </summary>
        public override bool RequiresConfiguration => true;

        /// <summary>
        /// True only after an import succeeded on this instance; nothing here resets it to false.
        /// </summary>
        public override bool HasConfiguration => _configurationImported;

        public override string GetConfiguration()
        {
            // Returns null rather than current defaults until a configuration has been imported,
            // so callers can tell an unconfigured device from a configured one.
            return HasConfiguration ? JsonConvert.SerializeObject(ToConfiguration(), _jsonSettings) : null;
        }

        /// <summary>
        /// Imports a configuration from its JSON text.
        /// </summary>
        public override Task ImportConfiguration(string json)
        {
            // Malformed JSON makes Newtonsoft throw here. Text that deserializes to null, such as
            // the literal null, is caught by the check below.
            var configuration = JsonConvert.DeserializeObject<IdDeviceConfigurationDto>(json, _jsonSettings);

            if (configuration == null)
            {
                throw new InvalidDataException("Configuration file is empty or invalid.");
            }

            // The method is not async, so failures from ApplyConfiguration are thrown directly to
            // the caller instead of being stored in the returned task.
            ApplyConfiguration(configuration);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the ASTM correction points from a collection of linearization points.
        /// Points are sorted and validated to meet ASTM requirements.
        /// </summary>
        public void SetAstmCorrectionPoints(IEnumerable<LinearizationPoint> linearizationPoints)
        {
            ArgumentNullException.ThrowIfNull(linearizationPoints);

            // Drops points without an AstmValue, sorts the rest ascending and builds [astm, raw]
            // pairs. RawIdValue is not filtered, so it must have a value on every point that is
            // kept. For example, (50,48), (0,5), (100,100) becomes (0,5), (50,48), (100,100) and
            // passes. Two points with the same AstmValue fail the strictly increasing check.
            var points = linearizationPoints
                .Where(point => point.AstmValue != null)
                .OrderBy(point => point.AstmValue)
                .Select(point => new[] { point.AstmValue.Value, point.RawIdValue.Value })
                .ToArray();

            if (!TryValidateAstmCorrectionPoints(points, out string validationError))
            {
                throw new InvalidDataException($"Invalid ASTM correction points: {validationError}");
            }

            // Replaces the points only after validation passes. It does not set the imported flag,
            // so HasConfiguration stays as it was.
            AstmCorrectionPoints = points;
        }

        /// <summary>
        /// Exports the configuration to a JSON file.
        /// </summary>
        public async Task ExportConfigurationAsync(string filePath, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            // Writes the current DarkValue and correction points whether or not a configuration
            // was ever imported, unlike GetConfiguration.
            var configuration = ToConfiguration();
            var json = JsonConvert.SerializeObject(configuration, _jsonSettings);

            await File.WriteAllTextAsync(filePath, json, cancellationToken);
        }

        /// <summary>
        /// Imports a configuration from a JSON file.
        /// </summary>
        public async Task ImportConfigurationAsync(string filePath, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            // Reads the whole file and reuses the JSON import path, so file imports get the same
            // version and point checks.
            var json = await File.ReadAllTextAsync(filePath, cancellationToken);
            await ImportConfiguration(json);
        }

        /// <summary>
        /// Validates ASTM correction points according to ASTM standards:
        /// - At least 3 points required
        /// - Assigned values must be strictly increasing
        /// - Maximum allowed value is 100
        /// - First point must be (0, X)
        /// - Last point must be (100, 100)
        /// </summary>
        private static bool TryValidateAstmCorrectionPoints(double[][] points, out string error)
        {
            // Returns true with an empty error for null points, which means no correction is
            // applied. Otherwise it checks each row's shape, the upper bound and strict ordering,
            // then the two endpoints. For example, [[0,3],[50,49],[100,100]] passes, while
            // [[0,3],[50,49],[100,99.8]] fails because the last raw value is 0.2 away from 100.
            error = string.Empty;

            if (points == null)
            {
                return true;
            }

            // Three points is the minimum: the two fixed endpoints plus at least one interior
            // point.
            if (points.Length < 3)
            {
                error = "ASTM correction points must contain at least 3 points.";
                return false;
            }

            // Starts at negative infinity so the first assigned value always passes the ordering
            // check.
            double previousAssignedValue = double.NegativeInfinity;

            for (int i = 0; i < points.Length; i++)
            {
                // Guards the index reads below; a null row or a row with fewer than two values is
                // reported with its index.
                if (points[i] == null || points[i].Length < 2)
                {
                    error = $"Point at index {i} is invalid.";
                    return false;
                }

                double assignedValue = points[i][0];
                // Reading the raw value confirms the row can be read, but raw values are only
                // constrained for the last point.
                _ = points[i][1];

                if (assignedValue > 100.0 + _astmTolerance)
                {
                    error = $"Assigned value at index {i} exceeds 100.";
                    return false;
                }

                // Equal neighbouring values fail as well, so duplicate assigned values are
                // rejected.
                if (assignedValue <= previousAssignedValue)
                {
                    error = $"Assigned values must be strictly increasing. Failed at index {i}.";
                    return false;
                }

                previousAssignedValue = assignedValue;
            }

            // Validate first point is (0, X)
            double firstAssigned = points[0][0];
            // Together with strict ordering, this keeps every assigned value at or above -0.1.
            if (Math.Abs(firstAssigned - 0.0) > _astmTolerance)
            {
                error = $"First point must be (0,X) within tolerance of {_astmTolerance}.";
                return false;
            }

            // Validate last point is (100, 100)
            double lastAssigned = points[^1][0];
            // The last point is the only one whose raw value is checked; interior raw values are
            // not bounded here.
            double lastRawValue = points[^1][1];
            if (Math.Abs(lastAssigned - 100.0) > _astmTolerance || Math.Abs(lastRawValue - 100.0) > _astmTolerance)
            {
                error = $"Last point must be (100,100) within tolerance of {_astmTolerance}.";
                return false;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// The lifecycle argument is not stored. Configuration, tare data and the acquisition
        /// strategy all start unset.
        /// </summary>
        public IdDevice(ILifecycle lifecycle)
        {
        }

        #region ConnectedDevice overrides
        /// <summary>
        /// Requires a "connectionType" parameter, and the first one with that key is used. Its
        /// value must exactly match a CameraConnectionType name, because Enum.Parse here is
        /// case-sensitive and throws for unknown or null text. After the strategy connects with
        /// SerialNumber, the camera info is stored for later captures.
        /// </summary>
        public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
        {
            Console.WriteLine("IdDevice.Connect()");

            var connectionTypeParameter = parameters.FirstOrDefault(p => p.Key == "connectionType") ?? throw new ArgumentException("Missing connectionType parameter");
            var connectionType = (CameraConnectionType)Enum.Parse(typeof(CameraConnectionType), connectionTypeParameter.Value?.ToString());

            // Only Gige, Usb3 and Mock are supported; any other enum value throws
            // NotSupportedException.
            _acquisitionStrategy = connectionType switch
            {
                CameraConnectionType.Gige => new GigeAcquisitionStrategy(),
                CameraConnectionType.Usb3 => new Usb3AcquisitionStrategy(),
                CameraConnectionType.Mock => new MockAcquisitionStrategy(),
                _ => throw new NotSupportedException()
            };

            // Connection
            if (!await _acquisitionStrategy.Connect(SerialNumber))
            {
                // The chosen strategy stays assigned even when connecting fails, and CameraDevice
                // keeps whatever value it had before.
                return false;
            }

            // Get the camera info
            CameraDevice = await _acquisitionStrategy.GetCameraInfo();

            // Finish the load
            return true;
        }

        /// <summary>
        /// Always reports true once the strategy's Disconnect completes. CameraDevice is not
        /// cleared.
        /// </summary>
        public override async Task<bool> Disconnect()
        {
            Console.WriteLine("IdDevice.Disconnect()");

            await _acquisitionStrategy.Disconnect();

            return true;
        }

        public async Task SetIntegrationTimeAsync(double integrationTime)
        {
            // CameraDevice is only set by a Connect that succeeded, so this guard enforces
            // connecting before exposure changes.
            if (CameraDevice is null)
                throw new Exception("Camera device not found, cannot set the integration time.");

            await _acquisitionStrategy.SetIntegrationTime(CameraDevice, integrationTime);
        }

        /// <summary>
        /// Measures the camera's dark/offset value by acquiring one or more frames with the lens blacked out.
        /// Dark noise is inherent to the detector and slowly changes over time, so it is recommended
        /// to re-measure it periodically. Repeated measurements are averaged to reduce read noise.
        /// </summary>
        public async Task<int> MeasureDarkValueAsync(int numberOfImages = 1)
        {
            // For each requested frame, acquires an image, retrying up to 50 times 100 ms apart
            // (about 5 s) while the stream yields null. It converts the frame to 16-bit values and
            // averages the whole frame. The frame means are then averaged and rounded. The stored
            // DarkValue changes but the imported flag does not.
            if (CameraDevice is null)
                throw new Exception("Camera device not found, cannot measure the dark value.");

            if (numberOfImages < 1)
                throw new ArgumentOutOfRangeException(nameof(numberOfImages), "At least one image is required to measure the dark value.");

            // One mean per frame, so each frame counts equally in the final value.
            double[] frameAverages = new double[numberOfImages];
            for (int imageCounter = 0; imageCounter < numberOfImages; imageCounter++)
            {
                var imageData = await _acquisitionStrategy.AcquireImageAsync();

                // Retry a few times if the stream hasn't started producing images yet.
                for (int attempt = 0; imageData is null && attempt < 50; attempt++)
                {
                    await Task.Delay(100);
                    imageData = await _acquisitionStrategy.AcquireImageAsync();
                }

                if (imageData is null)
                    throw new Exception("Failed to get image from device, cannot measure the dark value.");

                // Convert the raw frame to 16-bit values, then average over the whole frame.
                // The dark frame must be taken with the lens blacked out so only the
                // detector's offset remains.
                var gray16 = ImageProcessing.ConvertToUInt16(imageData);
                frameAverages[imageCounter] = gray16.Average();
            }

            // Rounds midpoints away from zero; for example, frame means of 10.4 and 10.6 average
            // to 10.5 and become 11.
            DarkValue = (int)Math.Round(frameAverages.Average(), MidpointRounding.AwayFromZero);
            return DarkValue;
        }

        /// <summary>
        /// Removal needs no cleanup here; the strategy and camera info are left as they are.
        /// </summary>
        public override void DeviceRemoved()
        {
        }

        /// <summary>
        /// Auto-exposure and ROI alignment must both return 0 before any frame is captured. Each of
        /// the requested frames is rotated, reduced to ROI data and turned into per-ROI results.
        /// The four MetricCalculations tare methods then write the Roi*TareData arrays on this
        /// device, and IsTared is set only after all four return.
        /// </summary>
        private async Task TareInstrumentAsync(int numberOfImages)
        {
            IdDevice currentDevice = this;

            var cameraDevice = currentDevice.CameraDevice ?? throw new Exception("Camera device not found.");

            // Exposure runs before alignment, so alignment works on frames taken at the new
            // exposure.
            if (await ImageProcessing.AutoExpose(cameraDevice, _acquisitionStrategy) != 0)
            {
                throw new Exception("Exposure failed, cannot continue the tare.");
            }

            if (await ImageProcessing.AlignRois(currentDevice, _acquisitionStrategy) != 0)
            {
                throw new Exception("Alignment failed, cannot continue the tare.");
            }
            // Raw measurement results (per-image, per-ROI)
            var hazeResults = new List<HazeResult>();
            var wavinessResults = new List<WavinessResult>();
            var sharpnessResults = new List<SharpnessResult>();
            var transmissionResults = new List<TransmissionResult>();
            for (int imageCounter = 0; imageCounter < numberOfImages; imageCounter++)
            {
                // Unlike the dark value capture, there is no retry; a single null frame aborts the
                // tare.
                var imageData = await _acquisitionStrategy.AcquireImageAsync() ?? throw new Exception("Failed to get image from device.");

                // Rotate the image to the correct orientation
                ImageProcessing.MeasurementImageBuffer = ImageProcessing.RotateImageBilinear(imageData, cameraDevice.CameraWidth, cameraDevice.CameraHeight, ImageProcessing.CorrectionAngle);

                // Calculate
                var roiBaseData = MetricCalculations.GatherBaseRoiData(ImageProcessing.ConvertToUInt16(ImageProcessing.MeasurementImageBuffer), currentDevice);

                // Calculate all pass results
                hazeResults.Add(MetricCalculations.CalculateHazeData(roiBaseData.RoiEsfDataList, currentDevice));
                // Haze and transmission use the tare variants of the calculators, which work
                // without existing tare data.
                transmissionResults.Add(MetricCalculations.CalculateTransmissionData(roiBaseData.RoiIntensityDataList));

                // Calculate all fail results
                wavinessResults.Add(MetricCalculations.CalculateWavinessData(roiBaseData.RoiEsfDataList));
                sharpnessResults.Add(MetricCalculations.CalculateSharpnessData(roiBaseData.RoiMtfDataList, currentDevice.PixelsPerMm));
            }

            // Store the tare data on a per ROI basis
            MetricCalculations.CalculateHazeTareData(currentDevice, hazeResults);
            MetricCalculations.CalculateTransmissionTareData(currentDevice, transmissionResults);
            MetricCalculations.CalculateSharpnessTareData(currentDevice, sharpnessResults);
            MetricCalculations.CalculateWavinessTareData(currentDevice, wavinessResults);

            // Flag as tared
            currentDevice.IsTared = true;
        }

        /// <summary>
        /// Takes a measurement and returns it as a MeasurementComponent (for widget compatibility)
        /// </summary>
        private async Task<MeasurementComponent> TakeAMeasurementAsync(int numOfImagesPerSample = 1, bool autoExposeOnMeasure = false, bool autoAlignOnMeasure = false, bool attachments = false)
        {
            // Runs the full DTO measurement and converts it; the fallback component only keeps the
            // Initial type.
            var measurementResult = await TakeAMeasurementDtoAsync(numOfImagesPerSample, autoExposeOnMeasure, autoAlignOnMeasure, attachments);
            var converter = new IdMeasurementComponentToResultConverter();
            var measurementComponent = converter.ConvertToMeasurementComponent(measurementResult)
                ?? new MeasurementComponent
                {
                    Type = MeasurementTypes.Initial // This'll never happen as there's no way for there to be no components
                };
            return measurementComponent;
        }

        /// <summary>
        /// Takes a measurement and returns only its raw (uncorrected) ID value,
        /// averaged over the given number of images.
        /// </summary>
        /// <param name="numOfImagesPerSample">Number of images to average the raw ID value over.</param>
        /// <returns>The averaged raw ID value, or null if it could not be calculated.</returns>
        public async Task<double?> MeasureRawIdValueAsync(int numOfImagesPerSample = 1)
        {
            // Runs a measurement without exposing, aligning or attachments and returns only the
            // uncorrected haze combination. It therefore also needs tare data and a connected
            // camera, and the count is not clamped here.
            var measurementResult = await TakeAMeasurementDtoAsync(numOfImagesPerSample);
            return measurementResult.RawIdValue;
        }

        /// <summary>
        /// Optionally auto-exposes and aligns, then captures the requested number of frames into
        /// per-frame, per-ROI results that depend on tare data. The per-ROI values are averaged and
        /// rounded, overall values are combined, and everything is packed into a DTO along with the
        /// settings used. If the count is 0 the capture loop is skipped, every sum stays 0, and
        /// dividing by 0 makes each value NaN.
        /// </summary>
        private async Task<IdCompositeResultDto> TakeAMeasurementDtoAsync(int numOfImagesPerSample = 1, bool autoExposeOnMeasure = false, bool autoAlignOnMeasure = false, bool attachments = false)
        {
            IdDevice currentDevice = this;

            // Acquire necessary data
            var cameraDevice = currentDevice.CameraDevice ?? throw new Exception("Camera device not found, cannot continue measurement.");

            // A nonzero return from either helper counts as failure and stops the measurement
            // before any frame is taken.
            if (autoExposeOnMeasure)
            {
                if (await ImageProcessing.AutoExpose(cameraDevice, _acquisitionStrategy) != 0)
                {
                    throw new Exception("Auto exposure failed, cannot continue measurement.");
                }
            }

            if (autoAlignOnMeasure)
            {
                if (await ImageProcessing.AlignRois(currentDevice, _acquisitionStrategy) != 0)
                {
                    throw new Exception("Auto alignment failed, cannot continue measurement.");
                }
            }

            // Sizes the per-ROI arrays and matches NumberOfIdRoIs and NumberOfTransRoIs; each
            // metric's Values must hold at least this many entries.
            const int roiCount = 7;

            // Raw measurement results (per-image, per-ROI)
            var hazeResults = new List<HazeResult>();
            var wavinessResults = new List<WavinessResult>();
            var sharpnessResults = new List<SharpnessResult>();
            var transmissionResults = new List<TransmissionResult>();

            // Iterate over a number of images to "average" over for recorded measurements.
            byte[] imageData = null;
            for (int imageCounter = 0; imageCounter < numOfImagesPerSample; imageCounter++)
            {
                try
                {
                    // Get the image
                    var acquiredImage = await _acquisitionStrategy.AcquireImageAsync();
                    imageData = acquiredImage ?? throw new Exception("Failed to get image from device, cannot continue measurement.");

                    // Rotate the image to the correct orientation
                    ImageProcessing.MeasurementImageBuffer = ImageProcessing.RotateImageBilinear(acquiredImage, cameraDevice.CameraWidth, cameraDevice.CameraHeight, ImageProcessing.CorrectionAngle);

                    // Calculate
                    var roiBaseData = MetricCalculations.GatherBaseRoiData(ImageProcessing.ConvertToUInt16(ImageProcessing.MeasurementImageBuffer), currentDevice);

                    // Store the metric results in the measurement details object for this image sample
                    if (currentDevice.RoiHazeTareData is null ||
                        currentDevice.RoiSharpnessTareData is null ||
                        currentDevice.RoiWavinessTareData is null ||
                        currentDevice.RoiTransmissionTareData is null)
                    {
                        throw new Exception("Tare data is missing, cannot continue measurement.");
                    }

                    hazeResults.Add(MetricCalculations.CalculateHazeMeasurement(roiBaseData.RoiEsfDataList, currentDevice.RoiHazeTareData, currentDevice));
                    sharpnessResults.Add(MetricCalculations.CalculateSharpnessMeasurement(roiBaseData.RoiMtfDataList, currentDevice.RoiSharpnessTareData, currentDevice.PixelsPerMm));
                    wavinessResults.Add(MetricCalculations.CalculateWavinessMeasurement(roiBaseData.RoiEsfDataList, currentDevice.RoiWavinessTareData, currentDevice.PixelsPerMm));
                    transmissionResults.Add(MetricCalculations.CalculateTransmissionMeasurement(roiBaseData.RoiIntensityDataList, currentDevice.RoiTransmissionTareData, currentDevice));
                }
                catch (Exception ex)
                {
                    // Only the message is carried over; the original exception type and inner
                    // exception are not kept, so callers cannot tell a missing tare from a capture
                    // failure.
                    throw new Exception($"Error during measurement capture: {ex.Message}");
                }

            }

            // Average per-ROI values across all captured images
            var sharpnessValues = new double[roiCount];
            var clarityValues = new double[roiCount];
            var transmissionValues = new double[roiCount];
            var hazeValues = new double[roiCount];
            var uncorrectedHazeValues = new double[roiCount];
            var wavinessValues = new double[roiCount];

            try
            {
                for (int imageIndex = 0; imageIndex < numOfImagesPerSample; imageIndex++)
                {
                    // Accumulate all per-ROI scores
                    sharpnessValues[0] += sharpnessResults[imageIndex].Values[0];
                    sharpnessValues[1] += sharpnessResults[imageIndex].Values[1];
                    sharpnessValues[2] += sharpnessResults[imageIndex].Values[2];
                    sharpnessValues[3] += sharpnessResults[imageIndex].Values[3];
                    sharpnessValues[4] += sharpnessResults[imageIndex].Values[4];
                    sharpnessValues[5] += sharpnessResults[imageIndex].Values[5];
                    sharpnessValues[6] += sharpnessResults[imageIndex].Values[6];
                    clarityValues[0] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[0]);
                    clarityValues[1] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[1]);
                    clarityValues[2] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[2]);
                    clarityValues[3] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[3]);
                    clarityValues[4] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[4]);
                    clarityValues[5] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[5]);
                    clarityValues[6] += MetricCalculations.Convert_Sharpness_To_Clarity(sharpnessResults[imageIndex].Values[6]);
                    hazeValues[0] += hazeResults[imageIndex].Values[0];
                    hazeValues[1] += hazeResults[imageIndex].Values[1];
                    hazeValues[2] += hazeResults[imageIndex].Values[2];
                    hazeValues[3] += hazeResults[imageIndex].Values[3];
                    hazeValues[4] += hazeResults[imageIndex].Values[4];
                    hazeValues[5] += hazeResults[imageIndex].Values[5];
                    hazeValues[6] += hazeResults[imageIndex].Values[6];
                    uncorrectedHazeValues[0] += hazeResults[imageIndex].UncorrectedValues[0];
                    uncorrectedHazeValues[1] += hazeResults[imageIndex].UncorrectedValues[1];
                    uncorrectedHazeValues[2] += hazeResults[imageIndex].UncorrectedValues[2];
                    uncorrectedHazeValues[3] += hazeResults[imageIndex].UncorrectedValues[3];
                    uncorrectedHazeValues[4] += hazeResults[imageIndex].UncorrectedValues[4];
                    uncorrectedHazeValues[5] += hazeResults[imageIndex].UncorrectedValues[5];
                    uncorrectedHazeValues[6] += hazeResults[imageIndex].UncorrectedValues[6];
                    // Transmission indices 0 to 6 are accumulated here, one per transmission ROI.
                    transmissionValues[0] += transmissionResults[imageIndex].Values[0];
                    transmissionValues[1] += transmissionResults[imageIndex].Values[1];
                    transmissionValues[2] += transmissionResults[imageIndex].Values[2];
                    transmissionValues[3] += transmissionResults[imageIndex].Values[3];
                    transmissionValues[4] += transmissionResults[imageIndex].Values[4];
                    transmissionValues[5] += transmissionResults[imageIndex].Values[5];
                    transmissionValues[6] += transmissionResults[imageIndex].Values[6];
                    wavinessValues[0] += wavinessResults[imageIndex].Values[0];
                    wavinessValues[1] += wavinessResults[imageIndex].Values[1];
                    wavinessValues[2] += wavinessResults[imageIndex].Values[2];
                    wavinessValues[3] += wavinessResults[imageIndex].Values[3];
                    wavinessValues[4] += wavinessResults[imageIndex].Values[4];
                    wavinessValues[5] += wavinessResults[imageIndex].Values[5];
                    wavinessValues[6] += wavinessResults[imageIndex].Values[6];
                }

                // Average all per-ROI values
                for (int roiIndex = 0; roiIndex < NumberOfIdRoIs; roiIndex++)
                {
                    // Math.Round with two digits uses the default to-even midpoint rule, unlike
                    // the away-from-zero rounding of the dark value.
                    sharpnessValues[roiIndex] /= numOfImagesPerSample;
                    clarityValues[roiIndex] /= numOfImagesPerSample;
                    hazeValues[roiIndex] /= numOfImagesPerSample;
                    uncorrectedHazeValues[roiIndex] /= numOfImagesPerSample;
                    wavinessValues[roiIndex] /= numOfImagesPerSample;

                    // Round to nearest 0.01
                    sharpnessValues[roiIndex] = Math.Round(sharpnessValues[roiIndex], 2);
                    clarityValues[roiIndex] = Math.Round(clarityValues[roiIndex], 2);
                    hazeValues[roiIndex] = Math.Round(hazeValues[roiIndex], 2);
                    uncorrectedHazeValues[roiIndex] = Math.Round(uncorrectedHazeValues[roiIndex], 2);
                    wavinessValues[roiIndex] = Math.Round(wavinessValues[roiIndex], 2);
                    // When the rounded mean sharpness is 0, meaning its magnitude was below 0.005,
                    // clarity and waviness for that ROI are forced to 0 as well.
                    if (sharpnessValues[roiIndex] == 0)
                    {
                        clarityValues[roiIndex] = 0;
                        wavinessValues[roiIndex] = 0;
                    }
                }

                for (int roiIndex = 0; roiIndex < NumberOfTransRoIs; roiIndex++)
                {
                    transmissionValues[roiIndex] /= numOfImagesPerSample;
                    // Transmission is kept to one decimal place, while the other metrics keep two.
                    transmissionValues[roiIndex] = Math.Round(transmissionValues[roiIndex], 1);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error calculating average values for ROIs: {ex.Message}");
            }

            // Calculate global metrics
            var hazeOuterAverage = hazeValues.Take(4).Average();
            var hazeCentreAverage = hazeValues.Skip(4).Take(3).Average();
            var hazeResult = (hazeOuterAverage + hazeCentreAverage) / 2.0;

            var uncorrectedHazeOuterAverage = uncorrectedHazeValues.Take(4).Average();
            var uncorrectedHazeCentreAverage = uncorrectedHazeValues.Skip(4).Take(3).Average();
            var uncorrectedHazeValue = (uncorrectedHazeOuterAverage + uncorrectedHazeCentreAverage) / 2.0;

            var sharpnessOuterAverage = sharpnessValues.Take(4).Average();
            var sharpnessCentreAverage = sharpnessValues.Skip(4).Take(3).Average();
            var sharpnessResult = (sharpnessOuterAverage + sharpnessCentreAverage) / 2.0;

            var clarityOuterAverage = clarityValues.Take(4).Average();
            var clarityCentreAverage = clarityValues.Skip(4).Take(3).Average();
            var clarityResult = (clarityOuterAverage + clarityCentreAverage) / 2.0;

            var wavinessOuterAverage = wavinessValues.Take(4).Average();
            var wavinessCentreAverage = wavinessValues.Skip(4).Take(3).Average();
            var wavinessResult = (wavinessOuterAverage + wavinessCentreAverage) / 2.0;

            // Only the first three transmission ROIs feed the overall value; all seven stay in
            // RoiTransmissionValues. Diffuse is derived from visual, and total from both.
            var visualTransmission = transmissionValues.Take(3).Average();
            var diffuse = MetricCalculations.CalculateDiffuseTransmission(visualTransmission);
            var total = MetricCalculations.CalculateTotalTransmission(visualTransmission, diffuse);

            // Records the tare arrays, ROI geometry, dark value and correction points alongside
            // the results, so a stored result shows the settings it was computed with. The
            // timestamp is UTC.
            var measurementResult = new IdCompositeResultDto
            {
                InstrumentSn = SerialNumber,
                DateCreated = DateTime.UtcNow,
                Haze = hazeResult,
                RoiHazeValues = hazeValues,
                RawIdValue = uncorrectedHazeValue,
                RoiRawIdValues = uncorrectedHazeValues,
                Sharpness = sharpnessResult,
                RoiSharpnessValues = sharpnessValues,
                Clarity = clarityResult,
                RoiClarityValues = clarityValues,
                Waviness = wavinessResult,
                RoiWavinessValues = wavinessValues,
                VisualTransmission = visualTransmission,
                DiffuseTransmission = diffuse,
                TotalTransmission = total,
                RoiTransmissionValues = transmissionValues,
                RoiHazeTareData = RoiHazeTareData,
                RoiSharpnessTareData = RoiSharpnessTareData,
                RoiWavinessTareData = RoiWavinessTareData,
                RoiTransmissionTareData = RoiTransmissionTareData,
                RoiLocations = RoiLocations?.Select(roi => roi.ToRow()).ToArray(),
                TransmissionRoiLocations = TransmissionRoiLocations,
                ImageCropData = ImageCropData,
                MeasurementAreaSizeData = MeasurementAreaSizeData,
                RoiHeight = RoiHeight,
                TransmissionRoiSize = TransmissionRoiSize,
                PixelsPerMm = PixelsPerMm,
                DarkValue = DarkValue,
                AstmCorrectionPoints = AstmCorrectionPoints
            };

            // Attach measurement image if requested.
            // The raw frame is cropped to the measurement area and encoded as a
            // 16-bit grayscale PNG.
            if (attachments && imageData is not null)
            {
                // The attachment is cropped from the last raw frame, not from the rotated
                // measurement buffer.
                var (cropped, overallWidth, overallHeight) = ImageProcessing.CreateCroppedGray16Frame(imageData, cameraDevice);
                measurementResult.MeasurementImage = PngEncoder.EncodeGray16(cropped, overallWidth, overallHeight);
            }

            // Return the composite result DTO so callers may choose their representation.
            return measurementResult;
        }

        /// <summary>
        /// Ignores the source key, exposure and quality arguments, and returns the strategy's raw
        /// frame bytes labelled "Raw" without any processing.
        /// </summary>
        public override async Task<(byte[] Data, string MimeType)> GetImage(
                string sourceKeyRaw,
                double? exposureTimeMilliseconds,
                double? quality = 1)
        {
            var imageData = await _acquisitionStrategy.AcquireImageAsync();

            return (imageData, "Raw");
        }

        /// <summary>
        /// Stream start, stop and configure do nothing; StreamImages produces frames by polling
        /// snapshots instead.
        /// </summary>
        public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1, string mimeType = null, double? quality = null)
        {
            
        }

        public override void StopImageStream(string sourceKey)
        {

        }

        public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string mimeType = null, double? quality = null)
        {
        }
        /// <summary>
        /// This has been re-purposed as a method to return the live camera image.
        /// This allows the Id system to use the live image for preview purposes.
        /// </summary>
        public override async Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
        {
            // Captures a fresh frame, crops it to 16-bit grayscale with the current camera info
            // and encodes it as PNG for preview.
            var rawImage = await _acquisitionStrategy.AcquireImageAsync();

            var (croppedGray16FrameData, overallWidth, overallHeight) = ImageProcessing.CreateCroppedGray16Frame(rawImage, CameraDevice);
            rawImage = PngEncoder.EncodeGray16(croppedGray16FrameData, overallWidth, overallHeight);

            bool waitFinished = SpinWait.SpinUntil(() => true, 1000);

            return await Task.FromResult(waitFinished ? (rawImage, "image/png") : (Array.Empty<byte>(), "image/png"));
        }

        /// <summary>
        /// Polls a snapshot about every 100 ms and stamps each one with UTC time taken after
        /// capture. If cancellation arrives during the delay, Task.Delay throws and ends the
        /// enumeration with an exception.
        /// </summary>
        public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
            string sourceKey,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var imageInfo = await GetImageStreamSnapshot(sourceKey);
                yield return (imageInfo.Data, imageInfo.MimeType, DateTimeOffset.UtcNow);
                await Task.Delay(100, cancellationToken);
            }
        }

        /// <summary>
        /// Handles "measure" and "tare" and logs each call with its parameter values. Tare and
        /// unknown keys return an empty Initial component; only "measure" returns converted
        /// results.
        /// </summary>
        public override async Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter> parameters = null)
        {
            Console.WriteLine($"IdInlineDevice.ExecuteMeasurement {measurementKey}, {string.Join(", ", (parameters ?? Array.Empty<DeviceOperationParameter>()).Select(parameter => parameter.Value))}");

            switch (measurementKey)
            {
                case "measure":
                    bool autoAlignOnMeasure = false;
                    bool autoExposeOnMeasure = false;
                    bool attachments = false;
                    // Three frames per measurement unless "imagesPerSample" overrides it; keys the
                    // switch does not list are ignored.
                    int numOfImagesPerSample = 3;

                    foreach (var parameter in parameters ?? Enumerable.Empty<DeviceOperationParameter>())
                    {
                        switch (parameter.Key)
                        {
                            case "align":
                                autoAlignOnMeasure = Convert.ToBoolean(parameter.Value);
                                break;
                            case "expose":
                                autoExposeOnMeasure = Convert.ToBoolean(parameter.Value);
                                break;
                            case "includeAttachments":
                                attachments = Convert.ToBoolean(parameter.Value);
                                break;
                            case "imagesPerSample":
                                // Clamped to at least 1, so "0" or "-5" become 1; text that is not
                                // a number makes Convert.ToInt32 throw.
                                numOfImagesPerSample = Math.Max(1, Convert.ToInt32(parameter.Value));
                                break;
                        }
                    }

                    return await TakeAMeasurementAsync(numOfImagesPerSample, autoExposeOnMeasure, autoAlignOnMeasure, attachments);

                case "tare":
                    // A tare always averages ten frames; this trigger takes no parameters.
                    const int numberOfAverages = 10;
                    await TareInstrumentAsync(numberOfAverages);
                    break;

                default:
                    break;
            }

            return new MeasurementComponent
            {
                Type = MeasurementTypes.Initial
            };
        }

        /// <summary>
        /// Advertises one command whose identifier and "numberOfImages" key match what
        /// ExecuteCommand reads.
        /// </summary>
        public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
        {
            var ret = new List<DeviceCommandDefinition>
            {
                new ()
                {
                    Identifier = "measureDarkValue",
                    Title = "Measure Dark Value",
                    Category = "Correction",
                    Parameters = [
                        new DeviceOperationParameterDefinition
                        {
                            Key = "numberOfImages",
                            Type = DeviceOperationParameterTypes.Int,
                            Description = "Frames captured and averaged for the dark value. The lens must be blacked out first."
                        }
                    ]
                }
            };

            return Task.FromResult<IEnumerable<DeviceCommandDefinition>>(ret);
        }

        /// <summary>
        /// The identifiers and parameter keys here must match the case labels in
        /// ExecuteMeasurement, or the settings are silently ignored.
        /// </summary>
        public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
        {
            var ret = new List<DeviceCommandDefinition>
            {
                new ()
                {
                    Identifier = "tare",
                    Title = "Id Trigger",
                    Category = "Correction"
                },
                new ()
                {
                    Identifier = "measure",
                    Title = "Id Trigger",
                    Category = "Measurement",
                    Parameters = [
                        new DeviceOperationParameterDefinition
                        {
                            Key = "align",
                            Type = DeviceOperationParameterTypes.Bool,
                            Description = "Auto align before measurement"
                        },
                        new DeviceOperationParameterDefinition
                        {
                            Key = "expose",
                            Type = DeviceOperationParameterTypes.Bool,
                            Description = "Auto expose before measurement"
                        },
                        new DeviceOperationParameterDefinition
                        {
                            Key = "includeAttachments",
                            Type = DeviceOperationParameterTypes.Bool,
                            Description = "Specify whether to include the attachments, such as images."
                        },
                        new DeviceOperationParameterDefinition
                        {
                            Key = "imagesPerSample",
                            Type = DeviceOperationParameterTypes.Int,
                            Description = "Frames captured and averaged per measurement."
                        }
                    ]
                }
            };

            return Task.FromResult<IEnumerable<DeviceCommandDefinition>>(ret);
        }

        /// <summary>
        /// Only "measureDarkValue" does anything; other keys are logged and ignored without an
        /// error.
        /// </summary>
        public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter> parameters = null)
        {
            Console.WriteLine($"IdInlineDevice.Command {commandKey}, {string.Join(", ", (parameters ?? Array.Empty<DeviceOperationParameter>()).Select(parameter => parameter.Value))}");

            switch (commandKey)
            {
                case "measureDarkValue":
                    int numberOfImages = 1;
                    var numberOfImagesParameter = parameters?.FirstOrDefault(parameter => parameter.Key == "numberOfImages");
                    if (numberOfImagesParameter?.Value is not null)
                    {
                        // A missing or null value keeps one frame, and values below 1 are raised
                        // to 1 before MeasureDarkValueAsync checks its range.
                        numberOfImages = Math.Max(1, Convert.ToInt32(numberOfImagesParameter.Value));
                    }
                    await MeasureDarkValueAsync(numberOfImages);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Logs the key and parameters, waits two seconds and returns an empty result; nothing is
        /// calibrated.
        /// </summary>
        public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter> parameters = null)
        {
            Console.WriteLine($"IdInlineDevice.Calibration {calibrationKey}, {string.Join(", ", (parameters ?? Array.Empty<DeviceOperationParameter>()).Select(parameter => parameter.Value))}");

            // Simulate a task
            await Task.Delay(2000);
            return CalibrationResult.Empty;
        }
        
        /// <summary>
        /// Advertises no calibrations, so callers get an empty list.
        /// </summary>
        public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
        {
            var ret = new List<DeviceCalibrationDefinition>();

            return Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(ret);
        }

        #endregion
    }
}
