/*
 * Names the three camera connection kinds: mock, GigE and USB3.
 */
namespace Jalsavo.Sdk.Devices.Id.Business.AcquisitionStrategies
{
    public enum CameraConnectionType
    {
        Mock,
        Gige,
        Usb3
    }
}
