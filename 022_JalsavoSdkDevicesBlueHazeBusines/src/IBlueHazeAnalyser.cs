namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// The analyser rotation drive.
/// </summary>
public interface IBlueHazeAnalyser
{
	string Serial { get; }

	string PortName { get; }

	/// <summary>Homes the rotator; returns the reached position in degrees.</summary>
	double Home();

	/// <summary>Absolute move in degrees; returns the reached position. May be
	/// accepted at an end-of-travel stop (warning recorded).</summary>
	double MoveTo(double degrees);

	/// <summary>Warnings accumulated since the last call (empty when clean).</summary>
	IReadOnlyList<string> TakeWarnings();
}
