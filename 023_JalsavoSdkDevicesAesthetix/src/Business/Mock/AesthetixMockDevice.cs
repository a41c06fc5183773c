/*
 * Simulates a connected Aesthetix device without hardware, for use in place of the real one.
 * Connect, disconnect, stream control, commands and calibrations only log to the console; commands
 * and calibrations also wait two seconds. Images are generated on the fly as random coloured tiles
 * labelled with the source key, and streaming repeats that snapshot until cancelled. Measurements
 * load a prepared .rae file from the devices data directory and return its first component,
 * re-encoding embedded images when JPEG or raw output is requested. Command, trigger and
 * calibration definitions are taken from a short-lived real AesthetixDevice built with the same
 * class and serial number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Helpers;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using SkiaSharp;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Mock
{
	/// <summary>
	/// Defines a mock device
	/// </summary>
	public class AesthetixMockDevice : ConnectedDevice
	{
		/// <summary>
		/// Supplies the service settings used to locate the mock measurement file, and is handed on
		/// to the AesthetixDevice instances that provide definitions.
		/// </summary>
		private readonly ILifecycle lifecycle;

		/// <summary>
		/// Creates an instance of the mock device
		/// </summary>
		/// <param name="lifecycle"></param>
		public AesthetixMockDevice(ILifecycle lifecycle)
		{
			this.lifecycle = lifecycle;
		}

		/// <inheritdoc />
		public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.{nameof(Connect)}()");

			return Task.FromResult(true);
		}

		/// <inheritdoc />
		public override Task<bool> Disconnect()
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.{nameof(Disconnect)}()");

			return Task.FromResult(true);
		}

		/// <inheritdoc />
		public override void DeviceRemoved()
		{
		}

		/// <inheritdoc />
		public override async Task ExecuteCommand(
			string commandKey,
			IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.Command {commandKey}, " +
				$"{string.Join(", ", (parameters ?? []).Select(parameter => parameter.Value))}");

			// Fixed two-second wait that stands in for device work; it takes no cancellation
			// token, so callers always wait the full time.
			await Task.Delay(2_000);
		}

		/// <inheritdoc />
		public override async Task<CalibrationResult> ExecuteCalibration(
			string calibrationKey,
			IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.Calibration {calibrationKey}, " +
				$"{string.Join(", ", (parameters ?? []).Select(parameter => parameter.Value))}");

			await Task.Delay(2_000);
			// Calibrations always succeed with an empty result, whatever key or parameters are
			// passed.
			return CalibrationResult.Empty;
		}

		/// <inheritdoc />
		public override Task<(byte[] Data, string MimeType)> GetImage(
			string sourceKey,
			double? exposureTimeMilliseconds,
			double? quality = 1)
		{
			// The exposure and quality arguments are ignored; every call draws a new 2592x1944
			// frame.
			using var bitmap = new SKBitmap(2592, 1944);

			using var canvas = new SKCanvas(bitmap);

			// Draw colored squares
			var random = new Random();
			// 216 divides both sides exactly: 2592/216 = 12 columns and 1944/216 = 9 rows, so 108
			// squares tile the frame with no partial edges.
			const int squareSize = 216;
			for (var x = 0; x < 2592; x += squareSize)
			{
				for (var y = 0; y < 1944; y += squareSize)
				{
					// Each square gets its own random colour, so consecutive images differ even
					// for the same source key.
					var color = new SKColor((byte)random.Next(256), (byte)random.Next(256),
						(byte)random.Next(256));
					using var paint = new SKPaint();
					paint.Color = color;
					paint.Style = SKPaintStyle.Fill;
					canvas.DrawRect(x, y, squareSize, squareSize, paint);
				}
			}

			// Draw text sourceKey in center
			using var font = new SKFont(SKTypeface.FromFamilyName("Arial"), 48);
			using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
			var textWidth = font.MeasureText(sourceKey, out var textBounds);
			// The measured bounds are offset so the ink box, not the origin, is centred; Top is
			// negative above the baseline, so subtracting it moves the baseline down by the text's
			// ascent.
			float textX = ((2592 - textWidth) / 2f) - textBounds.Left;
			float textY = ((1944 - textBounds.Height) / 2f) - textBounds.Top;

			canvas.DrawText(sourceKey, textX, textY, font, textPaint);

			// Convert to PNG bytes
			using var image = SKImage.FromBitmap(bitmap);
			using var data = image.Encode(SKEncodedImageFormat.Png, 100);
			return Task.FromResult((data.ToArray(), "image/png"));
		}

		/// <inheritdoc />
		public override void StartImageStream(
			string sourceKey,
			double? exposureTimeMilliseconds,
			double? scaleFactor = 1,
			string? mimeType = null,
			double? quality = default)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.{nameof(StartImageStream)}" +
				$"({sourceKey}, {exposureTimeMilliseconds}, {scaleFactor}, {mimeType}, {quality})");
		}

		/// <inheritdoc />
		public override void StopImageStream(string sourceKey)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}." +
				$"{nameof(StopImageStream)}({sourceKey})");
		}

		/// <inheritdoc />
		public override void ConfigureImageStream(
			string sourceKey,
			double? exposureTimeMilliseconds,
			double? scaleFactor = default,
			string? mimeType = null,
			double? quality = default)
		{
			Console.WriteLine($"{nameof(AesthetixMockDevice)}.{nameof(ConfigureImageStream)}" +
				$"({sourceKey}, {exposureTimeMilliseconds}, {scaleFactor}, {mimeType}, {quality})");
		}

		/// <inheritdoc />
		public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
		{
			// Stream settings are not stored, so a snapshot is just a fresh GetImage with default
			// exposure and the default quality of 1.
			return GetImage(sourceKey, default);
		}

		/// <inheritdoc />
		public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
			string sourceKey,
			[EnumeratorCancellation] CancellationToken cancellationToken)
		{
			// Cancellation is also passed to the delay, so cancelling during the 100 ms wait ends
			// enumeration with an OperationCanceledException instead of a normal loop exit.
			while (!cancellationToken.IsCancellationRequested)
			{
				var (data, mimeType) = await GetImageStreamSnapshot(sourceKey);
				yield return (data, mimeType, DateTimeOffset.UtcNow);

				await Task.Delay(100, cancellationToken);
			}
		}

		/// <inheritdoc />
		public override async Task<MeasurementComponent> ExecuteMeasurement(
			string measurementKey,
			IEnumerable<DeviceOperationParameter>? parameters = null)
		{
			var metricGroupKeysParam = parameters?.FirstOrDefault(p => p.Key == "metricGroupKeys")?.Value;
			var metricIdArray = AesthetixHelpers.ParseMetricIdsArray(metricGroupKeysParam);
			// The collection is built before the check below and is only used for the log message.
			var results = metricIdArray != null
				? new ObservableCollection<MetricIds>(metricIdArray)
				: [];
			// A missing parameter, an unparsable value and an empty list all end up here with
			// error E27.
			if (metricIdArray == null || metricIdArray.Length == 0)
			{
				throw new DeviceMeasureException(
					AesthetixErrorCodes.E27NoMetricGroupKeySpecified,
					"No metric group key has been specified.");
			}

			var imageFormatParam = parameters?.FirstOrDefault(p => p.Key == "imageFormat")?.Value;
			if (!AesthetixHelpers.TryParseImageOutputFormat(imageFormatParam, out var imageFormat))
			{
				throw new DeviceMeasureException(
					AesthetixErrorCodes.E42InvalidImageFormat,
					$"Unknown imageFormat value '{imageFormatParam}'. Allowed values: image/png, " +
					"image/jpeg, image/x-raw.");
			}

			RLog.Info(
				"Taking a measurement with the following metric IDs: {keys}",
				string.Join(", ", results.Select(m => m.ToString())));

			var mockFilePath = Path.Combine(
				lifecycle.ServiceSettings.DevicesDataDirectory,
				"aesthetix-mock.rae");
			// A missing mock file is reported with a scan exception carrying E20, even though this
			// is a measurement call.
			if (!File.Exists(mockFilePath))
			{
				throw new DeviceScanException(
					AesthetixErrorCodes.E20UnableToFindMockFile,
					$"Mock file \"{mockFilePath}\" not found");
			}

			var raeFileImporter = new RaeFileImporter();
			var fileBytes = await File.ReadAllBytesAsync(mockFilePath);
			// Only the first measurement in the file is used; First throws if the file holds none.
			var component = (await raeFileImporter.ImportMeasurementsFromByteArray(fileBytes)).Measurements
				.First()
				.Component;

			// The stored file is taken to contain PNG images already, so PNG requests return the
			// component unchanged.
			if (imageFormat != AesthetixImageOutputFormat.Png)
			{
				ReencodeImages(component, imageFormat);
			}

			return component;
		}

		/// <summary>
		/// Walks the component tree depth-first, replacing image data in place; non-image data,
		/// empty data and images SkiaSharp cannot decode are left as they are.
		/// </summary>
		private static void ReencodeImages(MeasurementComponent component, AesthetixImageOutputFormat imageFormat)
		{
			if ((component.Data is FileBinaryData { BinaryData: not null } fileData) &&
				(fileData.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false))
			{
				using var bitmap = SKBitmap.Decode(fileData.BinaryData);
				if (bitmap != null)
				{
					if (imageFormat == AesthetixImageOutputFormat.Raw)
					{
						// The record is copied with only the bytes and MIME type replaced, then
						// assigned back so the component points at the new data.
						component.Data = fileData with
						{
							BinaryData = AesthetixImageCodec.EncodeKernelFrame(bitmap),
							MimeType = "image/x-raw"
						};
					}
					else
					{
						using var image = SKImage.FromBitmap(bitmap);
						using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
						component.Data = fileData with
						{
							BinaryData = data.ToArray(),
							MimeType = "image/jpeg"
						};
					}
				}
			}

			// A null child list is treated as empty, which ends the recursion at leaf components.
			foreach (var child in component.Components ?? new())
			{
				ReencodeImages(child, imageFormat);
			}
		}

		/// <inheritdoc />
		public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
		{
			// Builds a throwaway real device with a one-element serial list so the mock reports
			// exactly the definitions the real device would.
			return new AesthetixDevice(lifecycle)
			{
				DeviceClass = DeviceClass,
				SerialNumber = SerialNumber,
				SerialNumbers = [SerialNumber]
			}.GetCommands();
		}

		/// <inheritdoc />
		public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
		{
			return new AesthetixDevice(lifecycle)
			{
				DeviceClass = DeviceClass,
				SerialNumber = SerialNumber,
				SerialNumbers = [SerialNumber]
			}.GetMeasurementTriggers();
		}

		/// <inheritdoc />
		public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
		{
			return new AesthetixDevice(lifecycle)
			{
				DeviceClass = DeviceClass,
				SerialNumber = SerialNumber,
				SerialNumbers = [SerialNumber]
			}.GetCalibrations();
		}
	}
}
