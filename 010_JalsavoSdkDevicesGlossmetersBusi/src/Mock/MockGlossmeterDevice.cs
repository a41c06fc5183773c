/*
 * Stands in for a glossmeter without hardware. Connect and Disconnect complete at once. Each
 * measurement request builds a random frame and converts it with GlossmeterMeasurementConverter
 * using a two-letter device code. It then raises MeasurementReceived and calls
 * NotifyMeasurementPublished before returning the component. The device code comes from
 * SerialNumber in Connect, and every image operation throws NotSupportedException.
 */
using System.Runtime.CompilerServices;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Glossmeters.Business.DTOs;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business.Mock
{
    /// <summary>
    /// Device-less glossmeter for UI development. Connect/Disconnect succeed
    /// immediately; <see cref="ExecuteMeasurement"/> synthesises a plausible
    /// reading set and emits through <see cref="MeasurementReceived"/>.
    /// No image streaming or gonio is available.
    /// </summary>
    public sealed class MockGlossmeterDevice : ConnectedDevice
    {
        private readonly Random _random = new();
        /// <summary>
        /// Starts as "NG" and changes only in Connect, so a measurement taken before Connect is
        /// converted with "NG".
        /// </summary>
        private string _deviceCode = "NG";

        /// <summary>Raised after each mock measurement so the SDK app can refresh.</summary>
        public event EventHandler<GlossmeterMeasurementEventArgs>? MeasurementReceived;

        public MockGlossmeterDevice(ILifecycle lifecycle)
        {
        }

        public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
        {
            RLog.Info("MockGlossmeterDevice.Connect({Serial})", SerialNumber);
            // A null or empty serial keeps the default "NG". Otherwise the prefix decides, so
            // "DO-1234" gives "DO".
            _deviceCode = string.IsNullOrEmpty(SerialNumber) ? "NG" : DeriveCodeFromSerial(SerialNumber);
            return Task.FromResult(true);
        }

        public override Task<bool> Disconnect()
        {
            RLog.Info("MockGlossmeterDevice.Disconnect({Serial})", SerialNumber);
            return Task.FromResult(true);
        }

        public override void DeviceRemoved()
        {
            // No subscriptions held.
        }

        /// <summary>
        /// The measurement key and parameters are ignored, and every call yields a new random
        /// frame.
        /// </summary>
        public override Task<MeasurementComponent> ExecuteMeasurement(string? measurementKey,
            IEnumerable<DeviceOperationParameter>? parameters = null)
        {
            var frame = BuildSyntheticFrame();
            var component = GlossmeterMeasurementConverter.Convert(frame, _deviceCode);
            // Subscribers get both the raw frame and the converted component, synchronously,
            // before the base notification and before the completed task is returned.
            MeasurementReceived?.Invoke(this, new GlossmeterMeasurementEventArgs { Frame = frame, Component = component });
            NotifyMeasurementPublished(component);
            return Task.FromResult(component);
        }

        public override Task ExecuteCommand(string? commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
            => Task.CompletedTask;

        /// <summary>
        /// With no calibration support, this returns the shared empty result instead of throwing.
        /// </summary>
        public override Task<CalibrationResult> ExecuteCalibration(string? calibrationKey,
            IEnumerable<DeviceOperationParameter>? parameters = null)
            => Task.FromResult(CalibrationResult.Empty);

        public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey,
            double? exposureTimeMilliseconds, double? quality = 1.0)
            => throw new NotSupportedException();

        public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds,
            double? scaleFactor = 1.0, string? mimeType = null, double? quality = null)
            => throw new NotSupportedException();

        public override void StopImageStream(string sourceKey)
            => throw new NotSupportedException();

        public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds,
            double? scaleFactor = null, string? mimeType = null, double? quality = null)
            => throw new NotSupportedException();

        public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
            => throw new NotSupportedException();

        /// <summary>
        /// Because this is an async iterator, calling it does not throw. The NotSupportedException
        /// surfaces only when the caller starts enumerating.
        /// </summary>
        public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
            string sourceKey, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
#pragma warning disable CS0162
            yield break;
#pragma warning restore CS0162
        }

        public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
            => Task.FromResult(Enumerable.Empty<DeviceCommandDefinition>());

        public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
        {
            // The single trigger the UI can offer; invoking it leads to ExecuteMeasurement.
            DeviceCommandDefinition menOption = new()
            {
                Identifier = "measure",
                Title = "Measure (mock)",
                Category = "measure",
            };
            return Task.FromResult<IEnumerable<DeviceCommandDefinition>>([menOption]);
        }

        public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
            => Task.FromResult(Enumerable.Empty<DeviceCalibrationDefinition>());

        private GlossmeterFrame BuildSyntheticFrame()
        {
            // NextDouble returns a value in [0, 1), so GLOSS20 falls in 40 to 60, GLOSS60 in 60 to
            // 80, GLOSS85 in 70 to 85, Haze in 0 to 5 and DOI in 90 to 98. Invariant culture with
            // F2 keeps a dot separator and two decimals, for example "63.47".
            Dictionary<string, string> values = new(StringComparer.Ordinal)
            {
                ["GLOSS20"] = (40 + (_random.NextDouble() * 20)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                ["GLOSS60"] = (60 + (_random.NextDouble() * 20)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                ["GLOSS85"] = (70 + (_random.NextDouble() * 15)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                ["Haze"] = (_random.NextDouble() * 5).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                ["DOI"] = (90 + (_random.NextDouble() * 8)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            };

            return new GlossmeterFrame
            {
                SerialNumber = string.IsNullOrEmpty(SerialNumber) ? "GLM-MOCK-001" : SerialNumber,
                Timestamp = DateTimeOffset.UtcNow,
                Values = values,
                GonioPoints = Array.Empty<GonioPoint>(),
            };
        }

        /// <summary>
        /// Prefixes are matched case-insensitively and the first match wins, so "fx-9" gives "FX".
        /// Any serial without one of the four listed prefixes falls back to "IQ".
        /// </summary>
        private static string DeriveCodeFromSerial(string serial)
        {
            if (serial.StartsWith("NG", StringComparison.OrdinalIgnoreCase)) return "NG";
            if (serial.StartsWith("DO", StringComparison.OrdinalIgnoreCase)) return "DO";
            if (serial.StartsWith("DU", StringComparison.OrdinalIgnoreCase)) return "DU";
            if (serial.StartsWith("FX", StringComparison.OrdinalIgnoreCase)) return "FX";
            return "IQ";
        }
    }
}
