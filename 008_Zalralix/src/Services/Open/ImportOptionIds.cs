namespace Zalralix.Services.Open;

/// The ids the engine gives its options. The preview panel offers them, the chooser submits one
/// of them, and the dialog asks which one was meant, so they are named once, here.
public static class ImportOptionIds
{
    /// <summary>
    /// These strings are what the chooser submits and the dialog matches on, so renaming one breaks
    /// any id already in flight.
    /// </summary>
    public const string Archive      = "archive";
    public const string Cxf          = "cxf";
    public const string Csv          = "csv";
    /// <summary>
    /// Device and porter options share one prefix per family and append the format or key, so
    /// "device:" plus a format string gives the full id.
    /// </summary>
    public const string DevicePrefix = "device:";
    public const string PorterPrefix = "porter:";

    public static string Device(string format) => DevicePrefix + format;
    public static string Porter(string key) => PorterPrefix + key;
}
