using BlueHaze.Core;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// The measurement camera, seen by the business operations - the interface is
/// the swap point between the BlueHaze.Core implementation a device opens and
/// the one a mock opens.
/// </summary>
public interface IBlueHazeCamera
{
	string Name { get; }

	double ExposureMilliseconds { get; }

	double Gain { get; }

	/// <summary>Sets the detector exposure.</summary>
	void SetExposure(double milliseconds);

	void SetGain(double gain);

	/// <summary>Captures one frame, averaging <paramref name="average"/> detector
	/// images.</summary>
	Task<Frame> Grab(int average, CancellationToken cancellationToken = default);

	/// <summary>The newest image of the live stream.</summary>
	Frame LatestFrame();

	/// <summary>Monotonic sequence of the live stream's images; a new value means
	/// a new image is delivered.</summary>
	long FrameSequence { get; }
}
