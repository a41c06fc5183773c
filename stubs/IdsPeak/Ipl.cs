// Stand-in for the IDS peak IPL .NET SDK (namespace peak.ipl): pixel format names and the image type the callers wrap camera buffers in; no conversion is done.
namespace peak.ipl;

/// <summary>
/// Values follow the GenICam pixel format naming convention numbers; 0x4000001F is the 12-bit
/// mono format the callers name by number.
/// </summary>
public enum PixelFormatName
{
    Mono8 = 0x01080001,
    Mono12 = 0x01100005,
    BayerGR8 = 0x01080008,
    BayerRG8 = 0x01080009,
    BayerGB8 = 0x0108000A,
    BayerBG8 = 0x0108000B,
    RGB8 = 0x02180014,
    BGR8 = 0x02180015,
    Mono12g24IDS = 0x4000001F
}

public sealed class PixelFormat
{
    private PixelFormat()
    {
    }

    public ulong NumStorageBitsPerPixel() => throw peak.Library.NoCamera();

    public static explicit operator PixelFormat(PixelFormatName name) => new();
}

public sealed class Image : IDisposable
{
    public Image(PixelFormat pixelFormat, IntPtr data, ulong size, ulong width, ulong height) =>
        throw peak.Library.NoCamera();

    public ulong Width() => throw peak.Library.NoCamera();
    public ulong Height() => throw peak.Library.NoCamera();
    public PixelFormat PixelFormat() => throw peak.Library.NoCamera();
    public IntPtr Data() => throw peak.Library.NoCamera();
    public Image ConvertTo(PixelFormatName outputPixelFormat) => throw peak.Library.NoCamera();
    public void Dispose()
    {
    }
}
