using System;
using System.Linq;

namespace Jalsavo.DataVault.Entities.Business.Schemas
{
    /// <summary>
    /// Converts <see cref="DeviceSchema"/> objects to and from JSON.
    /// </summary>
    public static class DeviceSchemaSerializer
    {
        /// <summary>
        /// Writes the schema — its name, version, hashes and metrics — as JSON. A blank name or empty hash
        /// list is written as null.
        /// </summary>
        public static string Serialize(DeviceSchema schema)
        {
            // Null marks an absent name or hash list. Deserialize turns these back into "" and a
            // hash computed from the metric ids, so an empty hash list does not survive a round
            // trip.
            DeviceSchemaJson payload = new DeviceSchemaJson(
                Name: string.IsNullOrEmpty(schema.Name) ? null : schema.Name,
                Version: schema.Version,
                Hashes: schema.Hashes.Count > 0 ? schema.Hashes.ToArray() : null,
                Metrics: schema.Metrics.ToArray());

            return System.Text.Json.JsonSerializer.Serialize(payload, Schema.SchemaSerializerOptions.Default);
        }

        /// <summary>
        /// Reads a JSON string into a DeviceSchema; returns null when the JSON can't be read or carries no
        /// metrics. A missing name, version or hash list is mapped to the domain default; with no hashes,
        /// one is computed from the metric ids.
        /// </summary>
        public static DeviceSchema? Deserialize(string json)
        {
            DeviceSchemaJson? payload;
            try
            {
                // Only JsonException is caught, so any other exception reaches the caller.
                payload = System.Text.Json.JsonSerializer.Deserialize<DeviceSchemaJson>(
                    json, Schema.SchemaSerializerOptions.Default);
            }
            catch (System.Text.Json.JsonException ex)
            {
                Serilog.Log.Warning(ex, "Device schema JSON could not be read.");
                return null;
            }

            // A JSON literal null yields a null payload. A schema without metrics is rejected
            // rather than given defaults.
            if (payload is null || payload.Metrics is null || payload.Metrics.Length == 0)
            {
                return null;
            }

            // Version falls back to "1.0", the same value a new DeviceSchema starts with.
            DeviceSchema schema = new DeviceSchema
            {
                Name = payload.Name ?? "",
                Version = payload.Version ?? "1.0",
                Hashes = payload.Hashes?.ToList() ?? new System.Collections.Generic.List<string>(),
                Metrics = payload.Metrics.ToList()
            };

            if (schema.Hashes.Count == 0)
            {
                schema.Hashes.Add(Schema.SchemaHash.Compute(
                    payload.Metrics.Select(metric => metric.MetricId)));
            }

            return schema;
        }
    }
}
