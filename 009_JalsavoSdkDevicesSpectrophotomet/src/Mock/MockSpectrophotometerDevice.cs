/*
 * Simulates a spectrophotometer by generating synthetic reflectance spectra and gloss values in
 * place of real hardware readings. Connect picks a fresh sample spectrum and base gloss, and each
 * measurement then adds noise around that shared state. The readings are turned into colour values
 * per viewing condition, converted into a measurement component and published. Command, trigger,
 * profile and calibration definitions are taken from a freshly built real device object, while
 * every imaging call throws.
 */
using System.Runtime.CompilerServices;
using Konicaminolta;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.SyntheticData;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Business.Colour;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.DTOs;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.Errors;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business.Mock;

/// <summary>
/// A mock spectrophotometer (Konica Minolta CM-25cG) that produces synthetic spectra, for simulator use.
/// </summary>
public sealed class MockSpectrophotometerDevice(ILifecycle lifecycle) : ConnectedDevice(lifecycle)
{
	/// <summary>
	/// Shared by Connect and every measurement, so the noise in successive readings comes from one
	/// random sequence.
	/// </summary>
	private readonly Random _random = new();
	/// <summary>
	/// Uses its own Random so a sample exists even if a measurement runs before Connect.
	/// </summary>
	private SyntheticSpectrum _sample = SyntheticSpectra.Sample(SyntheticSpectra.Cm25CgWavelengths, new Random());
	private double _gloss;

	/// <summary>
	/// Builds a new device object on each call, only to reuse its definitions and command handling
	/// under this mock's serial number.
	/// </summary>
	private SpectrophotometerDevice RealDevice() => new(lifecycle) { DeviceClass = "spectrophotometer", SerialNumber = SerialNumber, SerialNumbers = [SerialNumber] };

	public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
	{
		_sample = SyntheticSpectra.Sample(SyntheticSpectra.Cm25CgWavelengths, _random);
		// NextDouble lies in [0, 1), so the base gloss falls in [5, 95); for example, 0.5 gives
		// 50.
		_gloss = 5d + (_random.NextDouble() * 90d);
		RLog.Info("MockSpectrophotometerDevice.Connect({Serial})", SerialNumber);
		return Task.FromResult(true);
	}

	public override Task<bool> Disconnect() => Task.FromResult(true);

	public override void DeviceRemoved() { }

	public override async Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
	{
		// Only the "measure" key is accepted; any other key is reported as a fatal error.
		if (measurementKey != "measure") throw new DeviceMeasureException(SpectrophotometerErrorCodes.E67CommandNotFound, $"The measurement key \"{measurementKey}\" does not exist.", ExceptionCategory.Fatal);

		List<DeviceOperationParameter> parameterList = (parameters ?? []).ToList();
		// The first matching parameter wins, and "colorAndGloss" is used when the parameter or its
		// value is absent.
		string mode = parameterList.FirstOrDefault(parameter => parameter.Key == "measurementMode")?.Value?.ToString() ?? "colorAndGloss";
		// An empty string is treated like a missing value and falls back to "D65/10".
		string conditions = parameterList.FirstOrDefault(parameter => parameter.Key == "conditions")?.Value?.ToString() is { Length: > 0 } configured ? configured : "D65/10";

		// Simulates the device's measuring time before the reading is produced.
		await Task.Delay(800);
		SyntheticSpectrum spectrum = SyntheticSpectra.Reading(_sample, _random);
		// "glossOnly" drops the spectrum and colour conditions, "colorOnly" drops gloss, and any
		// other mode keeps both; gloss is the base value plus Gaussian noise scaled by 0.2,
		// rounded to two decimals. The start and pitch come from the first two wavelengths, so the
		// sample needs at least two of them.
		bool spectral = mode != "glossOnly";
		SpectrophotometerReading reading = new()
		{
			Conditions = spectral ? ConditionReadings(conditions, spectrum) : [],
			Spectral = spectral ? [.. spectrum.Reflectance] : null,
			Gloss = mode != "colorOnly" ? Math.Round(_gloss + (SyntheticSurfaces.Gaussian(_random) * 0.2d), 2) : null,
			WaveLengthStart = (int)spectrum.Wavelengths[0],
			WaveLengthPitch = (int)(spectrum.Wavelengths[1] - spectrum.Wavelengths[0]),
			Timestamp = DateTimeOffset.Now
		};

		// Listeners are notified before the caller gets the same measurement object.
		MeasurementComponent measurement = SpectrophotometerMeasurementConverter.Convert(reading);
		NotifyMeasurementPublished(measurement);
		return measurement;
	}

	/// <summary>
	/// Computes the colour readings for each requested condition from the spectrum.
	/// </summary>
	private static List<SpectrophotometerConditionReading> ConditionReadings(string conditions, SyntheticSpectrum spectrum)
	{
		List<SpectrophotometerConditionReading> readings = [];

		// Splitting "D65/10, A/2," yields two trimmed entries, and the empty tail is dropped.
		foreach (string requested in conditions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			// One unparseable entry aborts the whole measurement, even if earlier entries were
			// valid.
			if (!SpectrophotometerConditionMaps.TryParseCondition(requested, out (Observer Observer, Illuminant Illuminant) condition)) throw new DeviceMeasureException(SpectrophotometerErrorCodes.E70InvalidCondition, $"\"{requested}\" is no valid condition.", ExceptionCategory.Warning);

			string conditionKey = SpectrophotometerConditionMaps.ConditionKey(condition.Illuminant, condition.Observer);

			// Conditions that parse but cannot be mapped, or that have no colorimetry for these
			// wavelengths, are skipped without error.
			if (!ColourConditions.TryParse(conditionKey, out ColourConditions? colourConditions)) continue;

			SpectralColorimetry? colorimetry = SpectralColorimetry.For(spectrum.Wavelengths, colourConditions);

			if (colorimetry is null) continue;

			// Reflectance is held as percentages, so 45 becomes 0.45 before the colour maths.
			double[] reflectanceFractions = spectrum.Reflectance.Select(value => value / 100d).ToArray();

			CieLab lab = colorimetry.Lab(reflectanceFractions);
			(double X, double Y, double Z) xyz = colorimetry.Xyz(reflectanceFractions);
			// The tristimulus entry holds Y followed by the chromaticities x and y; with X=40,
			// Y=50 and Z=10 the total is 100, giving x=0.4 and y=0.5. A zero total yields 0 for
			// both and avoids a division by zero.
			double total = xyz.X + xyz.Y + xyz.Z;
			readings.Add(new()
			{
				Condition = conditionKey,
				ColorValues = new()
				{
					[ColorSpace.CIELAB] = [Round(lab.L), Round(lab.A), Round(lab.B)],
					[ColorSpace.CIEXYZ] = [Round(xyz.X), Round(xyz.Y), Round(xyz.Z)],
					[ColorSpace.CIELCh] = [Round(lab.L), Round(lab.Chroma), Round(lab.HueAngle)],
					[ColorSpace.TRISTIMULUS] = [Round(xyz.Y), total > 0d ? Math.Round(xyz.X / total, 4) : 0d, total > 0d ? Math.Round(xyz.Y / total, 4) : 0d]
				}
			});
		}

		return readings;
	}

	/// <summary>
	/// Two decimals, used for every colour value except the chromaticities.
	/// </summary>
	private static double Round(double value) => Math.Round(value, 2);

	public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
	{
		// The key must match a calibration identifier defined by the real device; if that list is
		// empty, every key is rejected.
		if ((await GetCalibrations()).All(calibration => calibration.Identifier != calibrationKey)) throw new DeviceCalibrationException(SpectrophotometerErrorCodes.E65CalibrationNotFound, $"The calibration key \"{calibrationKey}\" does not exist.", ExceptionCategory.Fatal);

		// Waits to simulate calibration time and then returns an empty result.
		await Task.Delay(1000);
		return CalibrationResult.Empty;
	}

	public override Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null) => RealDevice().ExecuteCommand(commandKey, parameters);

	public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() => RealDevice().GetCommands();

	public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() => RealDevice().GetMeasurementTriggers();

	public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles() => RealDevice().GetMeasurementProfiles();

	public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() => RealDevice().GetCalibrations();

	/// <summary>
	/// Each imaging entry point throws the same fatal exception.
	/// </summary>
	public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1) => throw ImagingNotSupported();
	public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1, string? mimeType = null, double? quality = null) => throw ImagingNotSupported();
	public override void StopImageStream(string sourceKey) => throw ImagingNotSupported();
	public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null) => throw ImagingNotSupported();
	public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey) => throw ImagingNotSupported();

	/// <summary>
	/// As an async iterator, this throws only once enumeration begins, not when the method is
	/// called.
	/// </summary>
	public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(string sourceKey, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		throw ImagingNotSupported();
		// Unreachable, but its presence is what makes the method an iterator.
		yield break;
	}

	private static DeviceImageException ImagingNotSupported() => new(SpectrophotometerErrorCodes.E66ImagingNotSupported, "The CM-25cG does not provide images.", ExceptionCategory.Fatal);
}
