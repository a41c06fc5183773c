/*
 * A device exception carrying a BlueHazeErrorCodes value and a message; the category defaults to
 * Unknown.
 */
using Jalsavo.Sdk.Devices.Business.Errors;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Errors;

public sealed class BlueHazeException : DeviceException
{
	public BlueHazeException(BlueHazeErrorCodes errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown)
		: base(errorCode, message, category)
	{
	}
}
