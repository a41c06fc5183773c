namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// The value type a compact formula evaluates to.
/// </summary>
public enum FormulaResultType
{
    /// <summary>
    /// Decimal is zero, so an unset result type reads as Decimal.
    /// </summary>
    Decimal = 0x00,
    Boolean = 0x01,
    String = 0x02,

    /// <summary>Names the formula editor uses for the same types.</summary>
    Number = Decimal,
    Text = String
}
