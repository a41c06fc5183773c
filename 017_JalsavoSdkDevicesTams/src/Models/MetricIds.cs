/*
 * Metric category ids, each numbered explicitly, with None as 0.
 */
namespace Jalsavo.Sdk.Devices.Tams.Models
{
    public enum MetricIds
    {
        None = 0,
        ClearCoat = 1,
        ECoat = 2,
        RawMaterial = 3
    }
}
