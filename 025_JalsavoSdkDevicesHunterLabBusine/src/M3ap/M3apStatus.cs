namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// Status returned with M3AP standardisation and measurement frames.
/// </summary>
[Flags]
internal enum M3apStatus
{
    /// <summary>
    /// Values are single bits so a status can combine several faults.
    /// </summary>
    Ok = 0,
    DarkScanFail = 0x0001,
    SignalScanFail = 0x0002,
    MonitorSignalLow = 0x0004,
    BottomOfScaleSignalHigh = 0x0008,
    TopOfScaleSignalLow = 0x0010,
    LampPowerSupplyTimeout = 0x0020,
    BottomOfScaleNotRead = 0x0040,
    TopOfScaleNotRead = 0x0080,

    /// <summary>
    /// After level 0 (black) the instrument asks for level 1 (white), the top of scale.
    /// </summary>
    RequiresLevel1 = TopOfScaleNotRead,
}

/// <summary>
/// Bit-test helpers for the flags carried in M3AP frames.
/// </summary>
internal static class M3apStatusExtensions
{
    /// <summary>
    /// True when either the top-of-scale or the bottom-of-scale standard was not read.
    /// </summary>
    public static bool NeedsStandardization(this M3apStatus status) =>
        (status & (M3apStatus.TopOfScaleNotRead | M3apStatus.BottomOfScaleNotRead)) != 0;

    /// <summary>
    /// The order of this table sets the order of the text produced by Describe.
    /// </summary>
    private static readonly (M3apStatus Flag, string Text)[] Descriptions =
    [
        (M3apStatus.DarkScanFail, "dark scan failed"),
        (M3apStatus.SignalScanFail, "signal scan failed"),
        (M3apStatus.MonitorSignalLow, "monitor signal low"),
        (M3apStatus.BottomOfScaleSignalHigh, "bottom-of-scale signal high"),
        (M3apStatus.TopOfScaleSignalLow, "top-of-scale signal low"),
        (M3apStatus.LampPowerSupplyTimeout, "lamp power supply timeout"),
        (M3apStatus.BottomOfScaleNotRead, "bottom of scale (black) not read"),
        (M3apStatus.TopOfScaleNotRead, "top of scale (white) not read"),
    ];

    /// <summary>
    /// The union of all described flags; any other set bit is reported as unknown.
    /// </summary>
    private static readonly int KnownFlags = Descriptions.Aggregate(0, (mask, entry) => mask | (int)entry.Flag);

    public static string Describe(this M3apStatus status)
    {
        // HasFlag is safe with these entries because each flag is a single nonzero bit.
        var text = new List<string>(Descriptions.Where(entry => status.HasFlag(entry.Flag)).Select(entry => entry.Text));
        // Example: status 0x0101 gives "dark scan failed, unknown flags 0x0100 (0x0101)".
        var unknown = (int)status & ~KnownFlags;
        if (unknown != 0)
            text.Add($"unknown flags 0x{unknown:X4}");
        // A zero status yields " (0x0000)" with an empty list in front.
        return $"{string.Join(", ", text)} (0x{(int)status:X4})";
    }
}
