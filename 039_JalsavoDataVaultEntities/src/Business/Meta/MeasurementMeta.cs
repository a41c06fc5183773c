using System;
using System.Collections.Generic;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Meta
{
    /// <summary>
    /// Record equality and with-copies cover every property, but Tags and CategoryAssignments are
    /// compared by reference and shared between copies, not duplicated.
    /// </summary>
    public record MeasurementMeta : Identifiable, IMeasurementMeta
    {
        /// <summary>
        /// This runs before any object initializer, so an initializer that sets Version replaces
        /// the 2.
        /// </summary>
        public MeasurementMeta()
        {
            // New rows carry format version 2.
            Version = 2;
        }

        public string? MeasurementIdentifier { get; set; }
        
        /// <summary>
        /// Identifier of the module that emitted this measurement.
        /// </summary>
        public string? ModuleIdentifier { get; set; }

        /// <summary>
        /// Display name of the module that emitted this measurement.
        /// </summary>
        public string? ModuleName { get; set; }

        public MeasurementTypes? MeasurementType { get; set; }
        
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// The measurement's source timestamp, if available.
        /// </summary>
        public DateTimeOffset? SourceTimestamp { get; set; }

        /// <summary>
        /// Ordinal of this measurement, if known.
        /// </summary>
        public int? Index { get; set; }

        public string? Name { get; set; }

        public string? Project { get; set; }

        public string? Batch { get; set; }

        public string? Customer { get; set; }

        public string? Comments { get; set; }

        /// <summary>
        /// Null and an empty array are distinct values here and make two metas unequal.
        /// </summary>
        public string[]? Tags { get; set; }

        public string? GroupIdentifier { get; set; }
        public string? GroupLabel { get; set; }      

        /// <summary>Flat text worth full-text-indexing.</summary>
        public string? SearchableText { get; set; }

        /// <summary>Category name → keyword value assignments.</summary>
        public Dictionary<string, string>? CategoryAssignments { get; set; }

        /// <summary>Category name → instance name, so categories travel by name in an exported archive.</summary>
        public Dictionary<string, string>? CategoryNames { get; set; }
    }
}
