namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// The value type of a compact field.
/// </summary>
public enum CompactFieldValueType
{
    /// <summary>
    /// Text is zero, so an unset value type reads as Text.
    /// </summary>
    Text = 0x00,
    Number = 0x01,
    Boolean = 0x02,
    Flag = Boolean
}
