namespace SyriTec;

/// <summary>
/// Usb also covers every transport layer that is not reported as "GEV" or "GigE".
/// </summary>
public enum DriverType
{
    Usb,
    GigE
}
