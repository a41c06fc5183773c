using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Schema;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    /// <summary>
    /// Helpers for the prediction (Vision Lab) virtual metrics. Prediction values travel as ordinary
    /// CompactData whose identifiers are deterministic from the model identifier.
    /// </summary>
    public static class PredictionMetrics
    {
        /// <summary>Metric category marking a prediction model's virtual metrics.</summary>
        public const string Category = "prediction";

        /// <summary>Metric-id prefix shared by all prediction virtual metrics.</summary>
        public const string MetricIdPrefix = "Prediction_";

        /// <summary>Number of ranked predicted-label/confidence pairs carried per result (1 = most likely).</summary>
        public const int TopScoreCount = 3;

        /// <summary>
        /// Rank is 1-based: model "m1", rank 2 gives "Prediction_m1_Predicted2". Trailing segments
        /// hold no '_', which lets GetModelId split at the last one.
        /// </summary>
        public static string PredictedMetricId(string modelId, int rank) => $"{MetricIdPrefix}{modelId}_Predicted{rank}";

        public static string ConfidenceMetricId(string modelId, int rank) => $"{MetricIdPrefix}{modelId}_Confidence{rank}";

        public static string WeightedScoreMetricId(string modelId) => MetricIdPrefix + modelId + "_WeightedScore";

        public static string WeightedAverageMetricId(string modelId) => MetricIdPrefix + modelId + "_WeightedAverage";

        /// <summary>True for any prediction virtual metric id.</summary>
        public static bool IsPredictionMetricId(string metricId) => metricId?.StartsWith(MetricIdPrefix, StringComparison.Ordinal) == true;

        /// <summary>
        /// Extracts the model id from a prediction metric id. The final '_' separates the id from the
        /// trailing segment.
        /// </summary>
        public static string? GetModelId(string metricId)
        {
            if (!IsPredictionMetricId(metricId)) return null;

            // Example: "Prediction_a_b_Confidence1" leaves "a_b_Confidence1", and its last '_'
            // yields "a_b".
            string suffix = metricId.Substring(MetricIdPrefix.Length);
            int separator = suffix.LastIndexOf('_');
            // A separator at index 0 means an empty model id, so ids built from a null Identifier
            // give null here.
            return separator <= 0 ? null : suffix.Substring(0, separator);
        }

        /// <summary>Virtual-metric definitions for a prediction model.</summary>
        public static IEnumerable<Metric> ToMetrics(PredictionModel model)
        {
            string modelId = model.Identifier ?? "";
            // Decimals follow the longest fractional part among the labels; string labels get
            // none.
            int? predictedDecimals = model.HasNumericLabels ? LabelDecimalPlaces(model) : null;

            // Weighted metrics exist only for numeric labels and are listed before the ranked
            // pairs.
            if (model.HasNumericLabels)
            {
                yield return new Metric(WeightedScoreMetricId(modelId), Category, new Dictionary<string, string>
                {
                    ["en-US"] = "Weighted Score (" + model.Name + ")",
                }, DataTypes.Decimal, DecimalPlaces: 2);

                yield return new Metric(WeightedAverageMetricId(modelId), Category, new Dictionary<string, string>
                {
                    ["en-US"] = "Weighted Average (" + model.Name + ")",
                }, DataTypes.Decimal, DecimalPlaces: 2);
            }

            for (int rank = 1; rank <= TopScoreCount; rank++)
            {
                yield return new Metric(PredictedMetricId(modelId, rank), Category, new Dictionary<string, string>
                {
                    ["en-US"] = $"Predicted {rank} ({model.Name})",
                }, model.HasNumericLabels ? DataTypes.Decimal : DataTypes.String, DecimalPlaces: predictedDecimals);

                yield return new Metric(ConfidenceMetricId(modelId, rank), Category, new Dictionary<string, string>
                {
                    ["en-US"] = $"Confidence {rank} ({model.Name})",
                }, DataTypes.Decimal, Unit: "%", DecimalPlaces: 1);
            }
        }

        /// <summary>The prediction's virtual values, rank by rank (1 = best).</summary>
        public static IEnumerable<CompactData> ToData(PredictionModel model, PredictionResult result)
        {
            string modelId = model.Identifier ?? "";

            // Fewer than three scores give fewer ranks; missing ranks are not padded.
            for (int rank = 1; rank <= TopScoreCount && rank <= result.TopScores.Count; rank++)
            {
                PredictionLabelScore score = result.TopScores[rank - 1];
                // A numeric-model label that fails invariant parsing is stored as its original
                // string.
                object value = model.HasNumericLabels && double.TryParse(score.Label, NumberStyles.Float, CultureInfo.InvariantCulture, out double labelValue)
                    ? labelValue
                    : score.Label;
                yield return new CompactData(PredictedMetricId(modelId, rank), value);
                yield return new CompactData(ConfidenceMetricId(modelId, rank), score.Score);
            }

            // Absent weighted values produce no entry.
            if (result.WeightedScore is double weightedScore) yield return new CompactData(WeightedScoreMetricId(modelId), weightedScore);
            if (result.WeightedAverage is double weightedAverage) yield return new CompactData(WeightedAverageMetricId(modelId), weightedAverage);
        }

        /// <summary>
        /// The image the model needs: the first image-typed (image/* MIME) file from the file-collection
        /// with its image source id.
        /// </summary>
        public static FileReference? FindImage(CompactMeasurement measurement, string imageSourceId)
        {
            // Collections are searched in order; null when no collection matches or none holds an
            // image/ file.
            return measurement.Files
                .Where(collection => collection.SourceId == imageSourceId)
                .SelectMany(collection => collection.Files)
                .FirstOrDefault(file => file.MimeType?.StartsWith("image/") == true);
        }

        /// <summary>Removes the prediction virtual metric definitions from a bundle.</summary>
        public static MeasurementBundle StripVirtualMetrics(MeasurementBundle bundle)
        {
            // Returns the same instance when there is nothing to strip.
            if (bundle.Metrics.All(metric => metric.Category != Category))
            {
                return bundle;
            }

            // The copy gets a new Metrics list; Meta and the other lists stay shared with the
            // original.
            return bundle with { Metrics = bundle.Metrics.Where(metric => metric.Category != Category).ToList() };
        }

        private static int LabelDecimalPlaces(PredictionModel model)
        {
            // Labels "1", "2.5" and "0.125" give 3; no labels, or no '.', give 0.
            return model.Labels.Select(label =>
            {
                int separator = label.IndexOf('.');
                return separator < 0 ? 0 : label.Length - separator - 1;
            }).DefaultIfEmpty(0).Max();
        }
    }
}
