namespace Zalralix.Services;

/// <summary>Progress of a running model training.</summary>
public record TrainingProgress(
    TrainingPhase Phase,
    int Current = 0,
    int Total = 0,
    float? Accuracy = null,
    float? CrossEntropy = null);

/// <summary>Summary of the data gathered for a model training.</summary>
public record TrainingDataSummary(
    IReadOnlyDictionary<string, int> LabelCounts,
    int TrainingCount,
    int ValidationCount,
    int ExcludedTestCount,
    int SkippedWithoutImage,
    int SkippedUnassigned);

/// <summary>Preview image of a training measurement.</summary>
public record TrainingPreviewImage(
    string MeasurementId,
    byte[] Png);

/// <summary>One evaluated measurement of a test set.</summary>
public record TestSetEvaluationRow(
    string MeasurementId,
    string MeasurementName,
    string ActualLabel,
    string PredictedLabel,
    double Confidence)
{
    /// <summary>
    /// Exact ordinal, case-sensitive string comparison; labels differing only in case count as
    /// wrong.
    /// </summary>
    public bool IsCorrect => PredictedLabel == ActualLabel;
}
