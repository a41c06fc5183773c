// Stand-in for the Konica Minolta CM-MISDK instrument library: only the members the spectrophotometer driver calls; it finds no instrument.
namespace Konicaminolta;

public sealed class ColorManagementMISDK
{
    private static readonly ColorManagementMISDK Instance = new();

    public static ColorManagementMISDK GetInstance() => Instance;

    /// <summary>No instrument is attached, so the port list is empty.</summary>
    public ReturnMessage GetDeviceList(out Dictionary<int, string> ports, bool refresh)
    {
        ports = [];
        return ReturnMessage.Normal;
    }

    /// <summary>
    /// Each instrument call from here down returns errorCode -1 for any port, so
    /// ErrorDefine.IsNormalCode is false and ref arguments stay as given, whereas the real SDK
    /// carries out the call on the instrument at that port.
    /// </summary>
    public ReturnMessage Connect(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage DisConnect(int port) => ReturnMessage.NoInstrument;

    public ReturnMessage GetInstrumentInfo(out InstrumentInfoEx info, int port)
    {
        info = new InstrumentInfoEx();
        return ReturnMessage.NoInstrument;
    }

    public ReturnMessage PerformZeroCalibration(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage PerformWhiteCalibration(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage PerformGlossCalibration(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage GetCalibrationStatus(ref CalStatus status, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage SetTriggerMode(OnOff mode, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage SetMeasurementMode(MeasCondMode mode, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage PerformMeasurement(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage PollingMeasurement(ref MeasStatus status, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage CancelMeasurement(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage IsThereTriggerData(ref IsThereData data, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage DeleteTriggerData(int port) => ReturnMessage.NoInstrument;
    public ReturnMessage ReadAllLatestData(MeasDataColor data, int port) => ReturnMessage.NoInstrument;
    public ReturnMessage ReadAllLatestData(ref Dictionary<MeasDataType, List<double>> data, int port) => ReturnMessage.NoInstrument;

    public ReturnMessage GetObserverAndIlluminant(int display, ref Observer observer, ref Illuminant illuminant, int port) =>
        ReturnMessage.NoInstrument;

    public ReturnMessage SetObserverAndIlluminant(int display, Observer observer, Illuminant illuminant, int port) =>
        ReturnMessage.NoInstrument;
}

public sealed class ReturnMessage
{
    internal static ReturnMessage Normal => new() { errorCode = 0 };
    internal static ReturnMessage NoInstrument => new() { errorCode = -1 };

    public int errorCode;
}

public static class ErrorDefine
{
    public static bool IsNormalCode(int errorCode) => errorCode == 0;
}

public struct InstrumentInfoEx
{
    public string Name;
    public int SerialNum;
    public string Version;
    public int WaveLengthStart;
    public int WaveLengthPitch;
}

public sealed class MeasDataColor
{
    public ColorSpace color;
    public Dictionary<MeasDataType, List<double>>? data;
}
