/*
 * Error codes raised by the Tams device layer.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business.Errors;

public enum ErrorCodes
{
    E13UnableToStartMultipleScans,
    E14ErrorWhileStoppingTheScan,
    E20UnableToFindMockFile,
    E26CannotMapMetricGroupId,
    E27NoMetricGroupKeySpecified,

    E83TamsRequestInvalid,
    E84TamsHarvestAlreadyRunning,
    E85TamsHarvestNotRunning,
    E86TamsInstrumentUnreachable,
    E87TamsInstrumentSerialMismatch,
    E88TamsInstrumentError,
    E90TamsBatchDeletionRefused,
    E91TamsSerialNumberFilterRequired,
    E93TamsHarvestNotOffered,
    E94OptimapSerialNumberFilterRequired,
    E95OptimapNotSupported,
    /// <summary>
    /// No member sets a value, so the E-numbers are not the underlying values: members count up
    /// from 0 in declaration order, making this last one 16.
    /// </summary>
    E1InstrumentNotFound
}
