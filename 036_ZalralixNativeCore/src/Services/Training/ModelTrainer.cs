using System.Collections.Concurrent;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Vision;
using Microsoft.ML.Transforms;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// One supervised training run: ML.NET trains an image classifier on the training images,
/// scores it on the separate validation images, and saves the finished model as a zip.
/// </summary>
/// <remarks>
/// Holds no state: compute-heavy and blocking, so run it via <c>Task.Run</c>. Progress is
/// reported through an optional delegate that receives <see cref="TrainingProgress"/> values.
/// </remarks>
public class ModelTrainer
{
    /// <summary>
    /// Runs one train → validate → save cycle.
    /// </summary>
    /// <param name="progressCallback">Receives progress updates; invoked from the thread ML.NET drives the callback on.</param>
    public TrainOutcome Train(
        IReadOnlyList<TrainingImage> trainingImages,
        IReadOnlyList<TrainingImage> validationImages,
        TrainingHyperparameters hyperparameters,
        string outputZipPath,
        Action<TrainingProgress>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Both lists must be non-empty: the trainer needs rows to fit, and the validation set
        // feeds both the per-epoch validation and the final Evaluate.
        if (trainingImages.Count == 0)
        {
            throw new InvalidOperationException("No training images.");
        }

        if (validationImages.Count == 0)
        {
            throw new InvalidOperationException("No validation images.");
        }

        var ml = new MLContext();

        // The key mapping is fitted on training and validation rows together so that every
        // label gets the same key in both sets.
        var allRows = ml.Data.LoadFromEnumerable(ToRows(trainingImages.Concat(validationImages)));
        // ByValue ordinality sorts keys by label text, so key numbering stays stable whatever
        // order the images arrive in.
        var keyMapper = ml.Transforms.Conversion.MapValueToKey("LabelAsKey", nameof(TrainerInput.Label), maximumNumberOfKeys: 1_000_000, keyOrdinality: ValueToKeyMappingEstimator.KeyOrdinality.ByValue).Fit(allRows);

        // Only the training set is shuffled; validation order has no effect on the scores.
        var training = ml.Data.ShuffleRows(keyMapper.Transform(ml.Data.LoadFromEnumerable(ToRows(trainingImages))));
        var validation = keyMapper.Transform(ml.Data.LoadFromEnumerable(ToRows(validationImages)));

        // Scratch dir for the bottleneck-feature caches.
        string workspace = Path.Combine(Path.GetTempPath(), "Zalralix_MLNet_Cache");
        Directory.CreateDirectory(workspace);

        // Batch size is clamped to the range 1..training count, e.g. a requested 32 with 10
        // training images becomes 10.
        ImageClassificationTrainer.Options options = new()
        {
            FeatureColumnName = nameof(TrainerInput.Image),
            LabelColumnName = "LabelAsKey",
            Epoch = hyperparameters.Epochs,
            BatchSize = Math.Max(1, Math.Min(hyperparameters.BatchSize, trainingImages.Count)),
            LearningRate = (float)hyperparameters.LearningRate,
            ValidationSet = validation,
            Arch = MapArchitecture(hyperparameters.Architecture),
            TestOnTrainSet = false,
            ReuseTrainSetBottleneckCachedValues = false,
            ReuseValidationSetBottleneckCachedValues = false,
            WorkspacePath = workspace,
            MetricsCallback = metrics => ReportMetrics(metrics, hyperparameters.Epochs, progressCallback, cancellationToken),
        };

        var pipeline = ml.MulticlassClassification.Trainers.ImageClassification(options)
            .Append(ml.Transforms.Conversion.MapKeyToValue("PredictedLabel"));

        // Cancellation during Fit arrives as an OperationCanceledException thrown from the metrics
        // callback and passes straight out of Train.
        var trained = pipeline.Fit(training);

        // Poll once before the synchronous evaluate/save so a cancel already in flight
        // doesn't spend time producing a model nothing asked for.
        cancellationToken.ThrowIfCancellationRequested();
        progressCallback?.Invoke(new TrainingProgress(TrainingPhase.Evaluating));

        // Evaluate needs the key-typed label column, not the text label, which is why LabelAsKey
        // is named here.
        var metrics = ml.MulticlassClassification.Evaluate(
            trained.Transform(validation),
            labelColumnName: "LabelAsKey",
            scoreColumnName: "Score",
            predictedLabelColumnName: "PredictedLabel");

        progressCallback?.Invoke(new TrainingProgress(TrainingPhase.Saving));

        // The model is saved with the training schema, so loading it expects input columns shaped
        // like TrainerInput.
        ml.Model.Save(trained, training.Schema, outputZipPath);

        return new TrainOutcome(
            metrics.MicroAccuracy,
            metrics.MacroAccuracy,
            metrics.LogLoss,
            metrics.ConfusionMatrix.GetFormattedConfusionTable());
    }

    private static IEnumerable<TrainerInput> ToRows(IEnumerable<TrainingImage> images) =>
        images.Select(image => new TrainerInput { ImagePath = image.MeasurementId, Label = image.Label, Image = image.Png });

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, null included, falls back to
    /// ResnetV250 with a warning instead of failing.
    /// </summary>
    private static ImageClassificationTrainer.Architecture MapArchitecture(string architecture)
    {
        switch (architecture)
        {
            case "ResnetV250":
                return ImageClassificationTrainer.Architecture.ResnetV250;
            case "ResnetV2101":
                return ImageClassificationTrainer.Architecture.ResnetV2101;
            case "InceptionV3":
                return ImageClassificationTrainer.Architecture.InceptionV3;
            case "MobilenetV2":
                return ImageClassificationTrainer.Architecture.MobilenetV2;
        }

        RLog.Warning("Architecture {Architecture} not recognised, using ResnetV250", architecture ?? "<null>");
        return ImageClassificationTrainer.Architecture.ResnetV250;
    }

    /// <summary>
    /// This runs on whatever thread ML.NET uses for its training loop, so the progress callback
    /// must tolerate being invoked off the caller's thread.
    /// </summary>
    private static void ReportMetrics(ImageClassificationTrainer.ImageClassificationMetrics metrics, int totalEpochs, Action<TrainingProgress>? progressCallback, CancellationToken cancellationToken)
    {
        // The metrics callback is the only hook ML.NET exposes during the training loop, so
        // stopping the run means throwing out of it; Train surfaces OperationCanceledException
        // to the caller.
        cancellationToken.ThrowIfCancellationRequested();

        RLog.Info("{Metrics}", metrics);

        if (progressCallback is null)
        {
            return;
        }

        // Training-epoch metrics take precedence; a metrics object carrying neither part produces
        // no progress update.
        if (metrics.Train is not null)
        {
            progressCallback(new TrainingProgress(TrainingPhase.Training, metrics.Train.Epoch, totalEpochs, metrics.Train.Accuracy, metrics.Train.CrossEntropy));
        }
        else if (metrics.Bottleneck is not null)
        {
            progressCallback(new TrainingProgress(TrainingPhase.Bottleneck, metrics.Bottleneck.Index));
        }
    }

    private sealed class TrainerInput
    {
        public string? ImagePath { get; init; }

        public string? Label { get; init; }

        public byte[]? Image { get; init; }
    }

    /// <summary>
    /// The numbers a completed run reports back.  <see cref="ConfusionTable"/> is ML.NET's
    /// own pre-formatted table.
    /// </summary>
    public sealed record TrainOutcome(double MicroAccuracy, double MacroAccuracy, double LogLoss, string ConfusionTable);
}
