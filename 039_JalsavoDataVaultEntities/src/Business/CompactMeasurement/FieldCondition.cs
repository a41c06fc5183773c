/*
 * One comparison clause, listed in a rich-mode compact field filter's Conditions.
 */
namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    public record FieldCondition(FieldFilterOperator Operator, string Value, string? SecondValue = null);
}
