namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// A GS error-status reply from the rotator. Carries the two-digit status code,
/// so callers can tell the codes apart without parsing the message text.
/// </summary>
public sealed class RotatorStatusException : InvalidOperationException
{
	/// <summary>
	/// code holds the two hex characters after "GS", such as "02" or "0A".
	/// </summary>
	public RotatorStatusException(string code, string message)
		: base(message)
	{
		Code = code;
	}

	public string Code { get; }
}
