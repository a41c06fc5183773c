/*
 * Runs image-classification models through ML.NET. A model file is loaded, a prediction engine is
 * built from it, and the label names are read from the slot-name annotation on the Score column.
 * Each engine and its labels are cached per model id. Predict scores one image, keeps the three
 * highest label scores, and, when those labels parse as numbers, derives a confidence-weighted sum
 * and average. Every public instance method holds the same lock, so the cache and its engines are
 * never used by two threads at once.
 */
using System.Globalization;
using Microsoft.ML;
using Microsoft.ML.Data;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.NativeCore.Services;

public class ModelInferenceService
{
    private readonly MLContext _mlContext = new();
    private readonly Dictionary<string, (PredictionEngine<PredictionModelInput, PredictionModelOutput> Engine, string[] Labels)> _engines = new();
    private readonly Lock _lock = new();

    public InferenceModelInfo ReadModelInfo(string modelPath)
    {
        using var lockScope = _lock.EnterScope();
        var model = _mlContext.Model.Load(modelPath, out var schema);
        // This engine is only needed to read the labels, so it is disposed at the end of the call
        // and never cached.
        using var engine = _mlContext.Model.CreatePredictionEngine<PredictionModelInput, PredictionModelOutput>(model);
        var labels = ReadLabels(engine);
        return new InferenceModelInfo(labels, AreAllNumeric(labels));
    }

    public PredictionResult Predict(string modelId, string modelPath, byte[] imageBytes, string imageKey)
    {
        using var lockScope = _lock.EnterScope();
        // GetEngine takes no lock of its own and relies on the lock held here.
        var (engine, labels) = GetEngine(modelId, modelPath);

        var input = new PredictionModelInput
        {
            Image = imageBytes,
            ImagePath = imageKey,
            Label = "Unknown",
        };

        var prediction = engine.Predict(input);

        // Label positions match score slots. A missing Score array counts every label as 0, and
        // NaN or infinity becomes 0. For example, scores 0.1, 0.7, 0.2 and 0.05 keep the labels
        // with 0.7, 0.2 and 0.1.
        var topScores = labels
            .Select((label, index) => new PredictionLabelScore(
                label,
                SanitizeFinite(prediction.Score?[index] ?? 0f)))
            .OrderByDescending(score => score.Score)
            .Take(3)
            .ToList();

        var (weighted, weightedAverage) = CalculateWeightedScores(topScores);

        return new PredictionResult
        {
            ModelId = modelId,
            ImageKey = imageKey,
            TopScores = topScores,
            WeightedScore = weighted,
            WeightedAverage = weightedAverage,
        };
    }

    public void Invalidate(string modelId)
    {
        using var lockScope = _lock.EnterScope();
        // Removing the entry and disposing its engine makes the next Predict for this id reload
        // the model from its path.
        if (_engines.Remove(modelId, out var entry))
        {
            entry.Engine.Dispose();
        }
    }

    private (PredictionEngine<PredictionModelInput, PredictionModelOutput> Engine, string[] Labels) GetEngine(
        string modelId,
        string modelPath)
    {
        // A cache hit ignores modelPath, so a changed file under the same id needs Invalidate
        // first.
        if (_engines.TryGetValue(modelId, out var existing))
        {
            return existing;
        }

        var model = _mlContext.Model.Load(modelPath, out var schema);
        var engine = _mlContext.Model.CreatePredictionEngine<PredictionModelInput, PredictionModelOutput>(model);
        var entry = (engine, ReadLabels(engine));
        _engines[modelId] = entry;
        return entry;
    }

    private static string[] ReadLabels(PredictionEngine<PredictionModelInput, PredictionModelOutput> engine)
    {
        var scoreColumn = engine.OutputSchema.GetColumnOrNull(nameof(PredictionModelOutput.Score))
            ?? throw new InvalidOperationException(
                "The file is not a supported AI Lab image-classification model (no 'Score' output column).");

        VBuffer<ReadOnlyMemory<char>> slotNames = default;
        try
        {
            scoreColumn.Annotations.GetValue("SlotNames", ref slotNames);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "The model's 'Score' column carries no label names; it is not a usable classification model.", ex);
        }

        // DenseValues expands a sparse buffer, so every slot produces a name, including empty
        // ones.
        var names = slotNames.DenseValues().Select(value => value.ToString()).ToArray();
        if (names.Length == 0)
        {
            throw new InvalidOperationException("The model exposes no classification labels and cannot be used for predictions.");
        }

        return names;
    }

    public static bool AreAllNumeric(IEnumerable<string> labels)
    {
        return labels.All(static label => double.TryParse(
            label,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out _));
    }

    /// <summary>
    /// Labels that do not parse as numbers are skipped. For example, "10" at 0.6, "20" at 0.3 and
    /// "x" at 0.1 give a sum of 12 and a confidence total of 0.9, so the average is about 13.33.
    /// </summary>
    private static (double? WeightedScore, double? WeightedAverage) CalculateWeightedScores(
        IEnumerable<PredictionLabelScore> topScores)
    {
        var weightedSum = 0d;
        var totalConfidence = 0d;
        var hasNumeric = false;

        foreach (var score in topScores)
        {
            if (double.TryParse(score.Label, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericValue))
            {
                hasNumeric = true;
                weightedSum += numericValue * score.Score;
                totalConfidence += score.Score;
            }
        }

        if (!hasNumeric)
        {
            return (null, null);
        }

        var weightedScore = SanitizeFinite(weightedSum);
        // If the numeric labels all scored 0, the average is null while the weighted score is 0.
        var weightedAverage = totalConfidence > 0
            ? (double?)SanitizeFinite(weightedSum / totalConfidence)
            : null;

        return (weightedScore, weightedAverage);
    }

    private static double SanitizeFinite(double value) => double.IsFinite(value) ? value : 0d;
}
