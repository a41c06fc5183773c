using System.Linq;
using BlueHaze.Core;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Mock;

/// <summary>
/// A physical stand-in for the analyser mount: a sample whose brightness is
/// modulated with the rotation angle (180 degree periodic).
/// The rig is shared by the mock camera and the mock rotator,
/// so the rendered frame and the rotation always agree.
/// </summary>
public sealed class SimulatedRig
{
	/// <summary>Angle (degrees) at which the sample is brightest.</summary>
	public const double TrueAxisDeg = 38.2;

	public double AngleDeg { get; set; }

	/// <summary>Scale factor of the simulated sample's signal; 1.0 by default.</summary>
	public double SampleHaze { get; set; } = 1.0;
}

public sealed class SimulatedCamera : IBlueHazeCamera
{
	private readonly SimulatedRig _rig;

	// 250 deterministic specks so averaging has something real to change
	private readonly (int X, int Y, double Weight)[] _specks;

	private const int Width = 2592;
	private const int Height = 1944;
	private const int Bits = 12;

	public SimulatedCamera(SimulatedRig rig)
	{
		_rig = rig;
		_specks = MakeSpecks();
		ExposureMilliseconds = 100;
		Gain = 1.0;
	}

	public string Name => "SIMULATED camera";

	public double ExposureMilliseconds { get; private set; }

	public double Gain { get; private set; }

	public void SetExposure(double milliseconds)
	{
		ExposureMilliseconds = milliseconds;
	}

	public void SetGain(double gain)
	{
		Gain = gain;
	}

	public Task<Frame> Grab(int average, CancellationToken cancellationToken = default)
	{
		return Task.Run(() => Render(Math.Max(1, average)), cancellationToken);
	}

	/// <summary>The simulated stream's sequence: one every 200 ms of wall clock.</summary>
	public long FrameSequence => Environment.TickCount64 / 200;

	public Frame LatestFrame() => Render(1);

	private Frame Render(int average)
	{
		// cos(2θ) gives the 180 degree period; at 38.2 deg the factor is 1, and at 128.2 it is -1.
		var angleFactor = Math.Cos(2 * (_rig.AngleDeg - SimulatedRig.TrueAxisDeg) * Math.PI / 180.0);
		// At 100 ms, gain 1 and haze 1 the mean rate is 440, so the level ranges from 264 to 616.
		var meanRate = 4.4 * ExposureMilliseconds * Gain * _rig.SampleHaze;
		var level = meanRate * (1 + 0.40 * angleFactor);
		var pixels = new ushort[Width * Height];

		// Background: dark level plus shot noise, with the signal inside the
		// measurement window. Parallel over rows - a full frame is 5 M pixels.
		var seed = Random.Shared.Next();
		Parallel.For(0, Height, y =>
		{
			var random = new Random(seed + y);
			for (var x = 0; x < Width; x++)
			{
				var window = Smooth(x, 1000, 1750) * Smooth(y, 620, 1020);
				var mean = 12 + 25 * Gain + window * level;
				// This is a Box-Muller normal; 1 - NextDouble keeps the log argument above 0.
				var shot = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
				// Noise scales as the square root of the mean and shrinks by √average, as
				// averaging would.
				mean += shot * Math.Sqrt(Math.Max(mean, 1)) / Math.Sqrt(average);
				// Clamped to the 12-bit range 0..4095.
				pixels[y * Width + x] = (ushort) Math.Clamp(Math.Round(mean), 0, 4095);
			}
		});

		// Scattering specks brighten with the rotation and scale with the signal level.
		foreach (var (x, y, weight) in _specks)
		{
			var index = y * Width + x;
			// Specks are added after the noise pass and capped at 4095.
			pixels[index] = (ushort) Math.Min(4095, pixels[index] + level * weight * (0.5 + 0.5 * angleFactor));
		}

		return new Frame(Width, Height, Bits, pixels, ExposureMilliseconds, Gain);
	}

	private static (int X, int Y, double Weight)[] MakeSpecks()
	{
		// The fixed seed 11 puts the specks in the same places in every instance, inside the
		// window.
		var random = new Random(11);
		return Enumerable.Range(0, 250).Select(_ => (random.Next(1000, 1750), random.Next(620, 1020), 1.0 + 6.0 * random.NextDouble())).ToArray();
	}

	/// <summary>One inside the 750x400 measurement window, with 25-pixel ramps at
	/// each edge.</summary>
	private static double Smooth(int value, int low, int high) =>
		Math.Clamp((value - low) / 25.0, 0, 1) * Math.Clamp((high - value) / 25.0, 0, 1);
}

public sealed class SimulatedAnalyser : IBlueHazeAnalyser
{
	private readonly SimulatedRig _rig;

	public SimulatedAnalyser(SimulatedRig rig)
	{
		_rig = rig;
	}

	public string Serial => "SIM-ELL14";

	public string PortName => "SIM";

	public double Home()
	{
		_rig.AngleDeg = 0;
		// Home also sets the rig angle, so the next rendered frame shows 0 degrees.
		return 0; // a home re-anchors at 0 degrees
	}

	public double MoveTo(double degrees)
	{
		// Uses the same normalisation as the real rotator, with no stop codes or warnings.
		_rig.AngleDeg = ((degrees % 360) + 360) % 360;
		return _rig.AngleDeg;
	}

	public IReadOnlyList<string> TakeWarnings() => [];
}
