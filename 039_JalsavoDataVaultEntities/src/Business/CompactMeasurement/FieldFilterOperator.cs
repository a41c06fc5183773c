namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Comparison operators for a compact field filter.
/// </summary>
public enum FieldFilterOperator
{
    /// <summary>
    /// Equals is zero, so an unset operator reads as Equals.
    /// </summary>
    Equals = 0x00,
    NotEquals = 0x01,
    GreaterThan = 0x02,
    LessThan = 0x03,
    Between = 0x04,
    Contains = 0x05,
    BeginsWith = 0x06
}
