using System.Collections.Generic;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.DataVault.Entities.Business.Schemas
{
    /// <summary>
    /// One device's schema: a name and version, the measurement-stream hashes (<see cref="Hashes"/>) and
    /// the metric list.
    /// </summary>
    public class DeviceSchema
    {
        /// <summary>
        /// Initializes an empty DeviceSchema; callers populate Name, Version, Metrics and optionally the
        /// provenance fields.
        /// </summary>
        public DeviceSchema()
        {
        }

        /// <summary>
        /// The provenance of the schema's definition, if known.
        /// </summary>
        public DefinitionProvenance Provenance { get; set; }

        /// <summary>
        /// The database-assigned identifier; empty until the schema is persisted.
        /// </summary>
        public string? Identifier { get; set; }

        /// <summary>
        /// True if this is a built-in device schema rather than a hand-maintained one.
        /// </summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// True if the device schema is a best-guess match rather than an explicit one.
        /// </summary>
        public bool IsBestGuess { get; set; }

        /// <summary>
        /// The schema's name.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// The schema's version string.
        /// </summary>
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// The resolved measurement-stream hashes of the schema.
        /// </summary>
        public List<string> Hashes { get; set; } = new List<string>();

        /// <summary>
        /// The schema's metrics.
        /// </summary>
        public List<Schema.Metric> Metrics { get; set; } = new List<Schema.Metric>();

        /// <summary>
        /// Converts this DeviceSchema back into the corresponding Schema.Schema object.
        /// </summary>
        /// <returns>A Schema.Schema instance with the same Name, Version, and Metrics as this DeviceSchema.</returns>
        public Schema.Schema ToSchema() => new(Name, Version, Metrics.ToArray());
    }
}
