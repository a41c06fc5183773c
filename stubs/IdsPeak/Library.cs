// Stand-in for the IDS peak .NET SDK (namespace peak): no camera runtime, so the device list stays empty.
namespace peak;

public static class Library
{
    public static void Initialize()
    {
    }

    public static void Close()
    {
    }

    /// <summary>
    /// Thrown by every call that needs an opened camera, which this stand-in never has.
    /// </summary>
    internal static InvalidOperationException NoCamera() => new("IDS peak stand-in: no camera runtime is present.");
}
