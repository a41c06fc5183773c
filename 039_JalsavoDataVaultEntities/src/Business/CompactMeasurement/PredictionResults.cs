/*
 * Holds one model's prediction for an image: ranked label scores plus optional weighted values,
 * each written as data only when non-null.
 */
using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    public record PredictionLabelScore(string Label, double Score);

    public class PredictionResult
    {
        public required string ModelId { get; set; }

        public required string ImageKey { get; set; }

        /// <summary>
        /// Index 0 is rank 1; only the first three become data.
        /// </summary>
        public List<PredictionLabelScore> TopScores { get; set; } = new();

        public double? WeightedScore { get; set; }

        public double? WeightedAverage { get; set; }
    }
}
