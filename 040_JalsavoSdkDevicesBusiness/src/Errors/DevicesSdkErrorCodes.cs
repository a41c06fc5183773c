/*
 * A second error-code enum with one member, whose value is 0.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors
{
    public enum DevicesSdkErrorCodes
    {
        E28CalibrationNotFound
    }
}
