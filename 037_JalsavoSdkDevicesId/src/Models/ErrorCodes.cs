/*
 * Values are implicitly 0 and 1, not the numbers in the names.
 */
namespace Jalsavo.Sdk.Devices.Id.Models
{
    public enum ErrorCodes
    {
        E24UnableToCaptureFrameAfterRetries,
        E13UnableToStartMultipleScans   
    }
}
