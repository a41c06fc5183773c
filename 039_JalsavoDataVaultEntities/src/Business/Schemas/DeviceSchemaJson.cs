namespace Jalsavo.DataVault.Entities.Business.Schemas
{
    /// <summary>
    /// JSON-serialization record for a DeviceSchema: name, version, measurement-stream hashes, and metrics.
    /// </summary>
    public record DeviceSchemaJson(string Name, string Version, string[] Hashes, Schema.Metric[] Metrics);
}
