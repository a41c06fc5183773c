namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Categories for a failed instrument exchange, from address resolution through to a malformed
/// reply.
/// </summary>
public enum TamsErrorKind
{
    InvalidAddress,
    Unreachable,
    NoHarvestService,
    SerialMismatch,
    HttpError,
    ProtocolError,

    // Names the client raises, joined to the kind they mean.
    DeviceNotReachable = Unreachable,
    InstrumentNotHarvestReady = NoHarvestService
}
