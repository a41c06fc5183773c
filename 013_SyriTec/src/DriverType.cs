namespace SyriTec;

/// <summary>
/// Usb also covers every transport layer that is not reported as "GEV" or "GigE".
/// </summary>
public enum DriverType
{
    Usb,
    GigE,

    // Names the device drivers use for the same transport layers.
    INTERFACE_USB = Usb,
    USB3_VISION = Usb,
    FRONT_END_BOARD = GigE
}
