/*
 * Defines combinable status bit flags for scale-read, signal, lamp power supply and scan failures.
 */
using System;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

[Flags]
internal enum M3apStatus
{
    None = 0,
    /// <summary>
    /// Bits 0–5 and 8 are unassigned; TopOfScaleNotRead | DarkScanFail is 64 + 16384 = 16448.
    /// </summary>
    TopOfScaleNotRead = 1 << 6,
    BottomOfScaleNotRead = 1 << 7,
    LampPowerSupplyTimeout = 1 << 9,
    TopOfScaleSignalLow = 1 << 10,
    BottomOfScaleSignalHigh = 1 << 11,
    MonitorSignalLow = 1 << 12,
    SignalScanFail = 1 << 13,
    DarkScanFail = 1 << 14,
}
