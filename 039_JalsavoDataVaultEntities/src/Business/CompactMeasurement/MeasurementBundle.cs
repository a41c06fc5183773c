using System;
using System.Collections.Generic;
using Schema;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    /// <summary>
    /// Envelope carrying a measurement's persistence-relevant state: identity and schema association,
    /// the meta and measured metrics, the per-idea tolerance and calculation lists, the prediction
    /// models and the category defaults.
    /// </summary>
    public record MeasurementBundle
    {
        public string? Identifier { get; set; }

        /// <summary>
        /// Must be set at construction because it is required.
        /// </summary>
        public required string Name { get; set; }

        /// <summary>Date and time the measurement was last accessed.</summary>
        public DateTime LastAccessed { get; set; }

        public string? SchemaId { get; set; }

        public string? SchemaHash { get; set; }

        /// <summary>The managing instrument.</summary>
        public string? ManagedBy { get; set; }

        /// <summary>
        /// Copies made with 'with' share this and the other list instances unless a list is
        /// replaced.
        /// </summary>
        public List<Metric> Meta { get; set; } = new();

        /// <summary>
        /// Prediction virtual metrics sit here under the "prediction" category; StripVirtualMetrics
        /// removes them from this list only, not from Meta.
        /// </summary>
        public List<Metric> Metrics { get; set; } = new();

        /// <summary>Per-idea reference-tolerance rules.</summary>
        public List<StoredReferenceTolerance> ReferenceTolerances { get; set; } = new();

        /// <summary>Per-idea calculation columns.</summary>
        public List<StoredFormulaColumn> FormulaColumns { get; set; } = new();

        /// <summary>Per-idea calculation row rules.</summary>
        public List<StoredFormulaRowRule> FormulaRowRules { get; set; } = new();

        /// <summary>Prediction-model configurations (Vision Lab).</summary>
        public List<StoredPredictionModel> PredictionModels { get; set; } = new();

        /// <summary>Per-category tolerance/calculation defaults.</summary>
        public List<StoredCategoryDefault> CategoryDefaults { get; set; } = new();

        /// <summary>The analysis extensions switched on for the table, with their configuration.</summary>
        public List<StoredExtension> Extensions { get; set; } = new();

        /// <summary>The Image Lab marks placed on the table's measurements.</summary>
        public List<StoredImageLabMark> ImageLabMarks { get; set; } = new();
    }
}
