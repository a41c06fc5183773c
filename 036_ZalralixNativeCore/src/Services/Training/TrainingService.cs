/*
 * Keeps training configurations and training records for the current vault, previews and evaluates
 * training data, and runs training in the background. A run moves data in one direction: the
 * configuration's recipes are snapshotted, TrainingDataBuilder collects and renders the
 * measurements, TrainingAugmenter can add images, and ModelTrainer writes a model zip.
 * PredictionService then imports that zip as a model, and a TrainingRecord is stored. IsTraining,
 * _cancellation and LastProgress are shared between StartTraining and Run: StartTraining sets them
 * under _gate, and Run's finally block resets them. Methods that read stored data first await
 * GetVaultId, so they wait until the database has been initialized.
 */
using System.Diagnostics;
using Database.Lite.Converters;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// Manages model training configurations and records and runs the training pipeline: build the training data from a configuration,
/// train an image classifier and import the result as a prediction model.
/// </summary>
public class TrainingService : ITrainingService
{
    private readonly IDbProvider _dbProvider;
    private readonly IPredictionService _predictionService;
    private readonly ModelInferenceService _inferenceService;
    private readonly ImageRecipePreprocessor _recipePreprocessor;
    private readonly TrainingDataBuilder _dataBuilder;
    private readonly ModelTrainer _trainer;
    /// <summary>
    /// Guards IsTraining and _cancellation so that two concurrent StartTraining calls cannot both
    /// start a run; Run clears both under the same lock when it ends.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Created for each run and null while idle; CancelTraining does nothing while it is null.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public TrainingService(IDbProvider dbProvider,
                           IPredictionService predictionService,
                           ModelInferenceService inferenceService,
                           ImageRecipePreprocessor recipePreprocessor)
    {
        _dbProvider = dbProvider;
        _predictionService = predictionService;
        _inferenceService = inferenceService;
        _recipePreprocessor = recipePreprocessor;
        // The builder shares the provider and the preprocessor, so it renders with the same recipe
        // compilation that previews and evaluation use.
        _dataBuilder = new TrainingDataBuilder(dbProvider, recipePreprocessor);
        _trainer = new ModelTrainer();
    }

    public bool IsSupported => OperatingSystem.IsWindows();
    public bool IsTraining { get; private set; }
    /// <summary>
    /// Holds the most recent value passed to Report; it is reset to null when a run ends, whatever
    /// the outcome.
    /// </summary>
    public TrainingProgress? LastProgress { get; private set; }

    public event Action? OnTrainingStateChanged;
    public event Action<TrainingProgress>? OnTrainingProgress;
    public event Action<TrainingRecord>? OnTrainingCompleted;
    public event Action<string>? OnTrainingFailed;

    private ITrainingDbService Database => _dbProvider.TrainingDb;

    /// <summary>
    /// Waits for the database to finish initializing, then returns the vault id, or throws if
    /// initialization left it null.
    /// </summary>
    private async Task<string> GetVaultId()
    {
        await _dbProvider.WaitForInitialization();
        return _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");
    }

    #region Configuration / record access

    public async Task<List<TrainingConfiguration>> GetConfigurations()
        => await Database.GetConfigurations(await GetVaultId());

    /// <summary>
    /// A null or empty Identifier marks a new configuration: it gets a UTC CreatedAt stamp and the
    /// added entity is returned. Otherwise the configuration is updated and the same instance is
    /// returned.
    /// </summary>
    public async Task<TrainingConfiguration> SaveConfiguration(TrainingConfiguration configuration)
    {
        var vaultId = await GetVaultId();
        if (string.IsNullOrEmpty(configuration.Identifier))
        {
            configuration.CreatedAt = DateTime.UtcNow;
            return await Database.AddConfiguration(vaultId, configuration);
        }

        await Database.UpdateConfiguration(vaultId, configuration);
        return configuration;
    }

    public async Task<bool> DeleteConfiguration(string configurationId)
        => await Database.DeleteConfiguration(await GetVaultId(), configurationId);

    public async Task<List<TrainingRecord>> GetRecords()
        => await Database.GetRecords(await GetVaultId());

    public async Task<TrainingRecord?> GetRecordForModel(string modelId)
        => await Database.GetRecordForModel(await GetVaultId(), modelId);

    public async Task<List<TrainingRecord>> GetRecordsForConfiguration(string configurationId)
        => await Database.GetRecordsForConfiguration(await GetVaultId(), configurationId);

    #endregion

    #region Preview

    /// <summary>
    /// Runs the full build with renderImages false, so only the summary counts are produced.
    /// GetVaultId is awaited only to make sure the database is ready.
    /// </summary>
    public async Task<TrainingDataSummary> AnalyzeData(TrainingConfiguration configuration, CancellationToken cancellationToken = default)
    {
        await GetVaultId();
        var sourceRecipes = await _dataBuilder.SnapshotRecipes(configuration);
        var built = await _dataBuilder.Build(configuration, renderImages: false, sourceRecipes, cancellationToken: cancellationToken);
        return built.Summary;
    }

    /// <summary>
    /// Candidates with the requested label are rendered in order until take previews exist. A
    /// render that throws (other than a cancellation) or returns null is skipped. The count is
    /// checked after each add, so one preview is returned whenever any candidate renders.
    /// </summary>
    public async Task<List<TrainingPreviewImage>> GetPreviewImages(TrainingConfiguration configuration, string label, int take, CancellationToken cancellationToken = default)
    {
        await GetVaultId();
        var sourceId = CompositeImageSource.MakeId(configuration.ImageSourceIds);
        var sourceRecipes = await _dataBuilder.SnapshotRecipes(configuration);
        // Previews compile the recipes from the configuration's sources, while evaluation uses the
        // recipes stored with the model.
        var recipes = _recipePreprocessor.CompileSourceRecipes(sourceRecipes);
        var (candidates, _) = await _dataBuilder.CollectCandidates(configuration, cancellationToken);

        var previews = new List<TrainingPreviewImage>();
        foreach (var candidate in candidates.Where(c => c.Label == label))
        {
            cancellationToken.ThrowIfCancellationRequested();
            TrainingImage? image;
            try
            {
                image = await _dataBuilder.RenderCandidate(candidate, sourceId, recipes, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                image = null;
            }

            if (image == null)
                continue;

            previews.Add(new TrainingPreviewImage(image.MeasurementId, Thumbnail(image.Png)));
            if (previews.Count >= take)
                break;
        }

        return previews;
    }

    /// <summary>
    /// The test set comes from the configuration snapshot saved in the model's training record, not
    /// from the current configuration. Candidates are still collected from the data as it is now.
    /// </summary>
    public async Task<TestSetEvaluation> EvaluateOnTestSet(string modelId, CancellationToken cancellationToken = default)
    {
        var vaultId = await GetVaultId();
        var record = await Database.GetRecordForModel(vaultId, modelId);
        if (record?.ConfigurationSnapshot == null)
        {
            return new TestSetEvaluation(modelId, 0, 0,
                new List<TestSetEvaluationRow>(),
                "The model has no training record, so its test set cannot be resolved.");
        }

        var configuration = record.ConfigurationSnapshot;
        var sourceId = CompositeImageSource.MakeId(configuration.ImageSourceIds);
        var (candidates, _) = await _dataBuilder.CollectCandidates(configuration, cancellationToken);
        // Only candidates whose split key is "test" are evaluated; the training and validation
        // candidates are left out.
        var testCandidates = candidates.Where(c => c.SplitKey == "test").ToList();

        if (testCandidates.Count == 0)
        {
            return new TestSetEvaluation(modelId, 0, 0,
                new List<TestSetEvaluationRow>(),
                "No measurements are marked \"Test\" in the AI dataset category for this configuration.");
        }

        var model = await _predictionService.GetModel(modelId);
        // Rendering with the model's own recipes makes test images match what the model was
        // imported with. When the model is not found, an empty recipe dictionary is used.
        var recipes = model != null ? _recipePreprocessor.CompileModelRecipes(model)
                                    : new Dictionary<string, ImageRecipePreprocessor.CompiledRecipe>();
        var modelPath = PredictionService.GetModelPath(_dbProvider.VaultPath, modelId);

        var rows = new List<TestSetEvaluationRow>();
        var correct = 0;
        foreach (var candidate in testCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TrainingImage? rendered;
            try
            {
                rendered = await _dataBuilder.RenderCandidate(candidate, sourceId, recipes, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                rendered = null;
            }

            if (rendered == null)
                continue;

            // Inference runs on the thread pool; the token only stops the task from starting and
            // does not interrupt a prediction already running.
            var prediction = await Task.Run(() => _inferenceService.Predict(modelId, modelPath, rendered.Png, $"eval::{candidate.Measurement.Identifier}"), cancellationToken);
            // The first top score is taken as the prediction. An empty score list gives a null
            // label and a score of 0.
            var top = prediction.TopScores.FirstOrDefault();
            var row = new TestSetEvaluationRow(
                candidate.Measurement.Identifier ?? "",
                candidate.Measurement.Name,
                candidate.Label,
                top?.Label,
                top?.Score ?? 0);
            if (row.IsCorrect)
                correct++;
            rows.Add(row);
        }

        // The totals count rendered rows only. For example, 10 test candidates with 2 failed
        // renders and 6 matches give a total of 8 and 6 correct.
        return new TestSetEvaluation(modelId, rows.Count, correct, rows, rows.Count == 0 ? "No test image could be rendered." : null);
    }

    /// <summary>
    /// Scales the longer side down to 256 pixels and keeps the aspect ratio. For example, 1024×300
    /// uses a scale of 0.25 and becomes 256×75. Smaller images are only re-encoded as PNG.
    /// </summary>
    private static byte[] Thumbnail(byte[] png)
    {
        using var image = SixLabors.ImageSharp.Image.Load(png);
        var maxSide = Math.Max(image.Width, image.Height);
        if (maxSide > 256)
        {
            var scale = 256d / maxSide;
            var width = Math.Max(1, (int)Math.Round(image.Width * scale));
            var height = Math.Max(1, (int)Math.Round(image.Height * scale));
            image.Mutate(context => context.Resize(width, height));
        }

        using var stream = new MemoryStream();
        image.Save(stream, new PngEncoder());
        return stream.ToArray();
    }

    #endregion

    #region Training run

    /// <summary>
    /// Returns as soon as the run is scheduled, not when it finishes. Outcomes arrive through
    /// OnTrainingCompleted or OnTrainingFailed.
    /// </summary>
    public async Task StartTraining(TrainingConfiguration configuration)
    {
        if (!IsSupported)
            throw new NotSupportedException("Model training is only supported on Windows.");

        await GetVaultId();
        CancellationToken token;
        lock (_gate)
        {
            if (IsTraining)
                throw new InvalidOperationException("A training is already running.");
            IsTraining = true;
            _cancellation = new CancellationTokenSource();
            token = _cancellation.Token;
        }

        OnTrainingStateChanged?.Invoke();
        // The run is started without awaiting it, and CancellationToken.None keeps scheduling from
        // being cancelled. Run catches its own exceptions and resets state itself.
        _ = Task.Run(() => Run(configuration, token), CancellationToken.None);
    }

    /// <summary>
    /// Only signals the token; the run stops at its next cancellation check and reports through
    /// OnTrainingFailed.
    /// </summary>
    public void CancelTraining()
    {
        _cancellation?.Cancel();
    }

    private async Task Run(TrainingConfiguration configuration, CancellationToken token)
    {
        // A unique temporary path for the model zip; the finally block deletes it whether the run
        // succeeds or fails.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"zalralix-training-{Guid.NewGuid():N}.zip");

        try
        {
            var vaultId = await GetVaultId();
            Report(new TrainingProgress(TrainingPhase.PreparingData, 0, 0));
            var sourceRecipes = await _dataBuilder.SnapshotRecipes(configuration);
            var data = await _dataBuilder.Build(configuration, true, sourceRecipes, (current, total) => Report(new TrainingProgress(TrainingPhase.PreparingData, current, total)), token);

            // Fewer than two distinct labels among the training images cannot give a classifier,
            // so the run fails here.
            if (data.Training.Select(i => i.Label).Distinct().Count() < 2)
                throw new InvalidOperationException("Training requires at least two labels with images.");
            if (data.Validation.Count == 0)
                throw new InvalidOperationException(configuration.SplitMode == TrainingSplitMode.Fixed
                    ? "No measurements are assigned to the validation set."
                    : "Not enough data for a validation split.");

            // Augmentation is applied to the training images only; the validation images are left
            // unchanged.
            var augmented = configuration.Augmentation.AnyEnabled
                ? TrainingAugmenter.Augment(data.Training, configuration.Augmentation, (current, total) => Report(new TrainingProgress(TrainingPhase.Augmenting, current, total)), token)
                : new List<TrainingImage>();
            var fitImages = data.Training.Concat(augmented).ToList();

            var stopwatch = Stopwatch.StartNew();
            // Training runs synchronously on the background thread, writes the model zip to
            // tempZipPath and reports progress through Report.
            var outcome = _trainer.Train(fitImages, data.Validation, configuration.Hyperparameters, tempZipPath, Report, token);
            stopwatch.Stop();

            // Checking again after training means a cancelled run never imports a model or stores
            // a record.
            token.ThrowIfCancellationRequested();
            Report(new TrainingProgress(TrainingPhase.Saving, 0, 0));

            var existing = configuration.Identifier == null ? null : await Database.GetRecordsForConfiguration(vaultId, configuration.Identifier);
            // The next version is one more than the highest stored version for this configuration.
            // For example, versions 1 and 3 give 4, and an unsaved configuration gets 1.
            var version = (existing?.Select(i => i.Version).DefaultIfEmpty(0).Max() ?? 0) + 1;

            // Importing uses the recipes snapshotted at the start of the run, so recipe edits made
            // during training do not reach the model.
            var model = await _predictionService.ImportModel(tempZipPath,
                                                             $"{configuration.Name} v{version}",
                                                             CompositeImageSource.MakeId(configuration.ImageSourceIds),
                                                             sourceRecipes);

            var record = new TrainingRecord
            {
                ModelId = model.Identifier,
                ConfigurationId = configuration.Identifier,
                Version = version,
                TrainedAt = DateTime.UtcNow,
                Duration = stopwatch.Elapsed,
                MicroAccuracy = outcome.MicroAccuracy,
                MacroAccuracy = outcome.MacroAccuracy,
                LogLoss = outcome.LogLoss,
                ConfusionMatrix = outcome.ConfusionTable,
                TrainingImageCount = data.Training.Count,
                ValidationImageCount = data.Validation.Count,
                AugmentedImageCount = augmented.Count,
                LabelCounts = new Dictionary<string, int>(data.Summary.LabelCounts),
                ConfigurationSnapshot = configuration.ToLiteDto().ToEntity()
            };

            record = await Database.AddRecord(vaultId, record);

            // Only a saved configuration has LastTrainedAt written back.
            if (configuration.Identifier != null)
            {
                configuration.LastTrainedAt = record.TrainedAt;
                await Database.UpdateConfiguration(vaultId, configuration);
            }

            RLog.Info("Training completed: {Name} (micro accuracy {Accuracy:F3}, {Duration})", model.Name, outcome.MicroAccuracy, stopwatch.Elapsed);
            OnTrainingCompleted?.Invoke(record);
        }
        catch (Exception ex) when (token.IsCancellationRequested)
        {
            // The filter sends any exception raised after a cancellation request here, so those
            // failures are reported as a cancellation instead of an error.
            RLog.Info("Training cancelled ({Message})", ex.Message);
            OnTrainingFailed?.Invoke("Training was cancelled.");
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Training failed");
            // The exception message is passed to subscribers unchanged, including the validation
            // messages thrown above.
            OnTrainingFailed?.Invoke(ex.Message);
        }
        finally
        {
            // Runs after every outcome. State is reset under the lock, and the state-change event
            // is raised only after the lock is released.
            TryDeleteFile(tempZipPath);
            lock (_gate)
            {
                IsTraining = false;
                _cancellation?.Dispose();
                _cancellation = null;
                LastProgress = null;
            }

            OnTrainingStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Called from the background run, so progress handlers run on that thread, not on the caller's
    /// thread.
    /// </summary>
    private void Report(TrainingProgress progress)
    {
        LastProgress = progress;
        OnTrainingProgress?.Invoke(progress);
    }

    /// <summary>
    /// Logs a warning instead of throwing, so a file that cannot be deleted never stops the state
    /// reset in Run's finally block.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            RLog.Warning("Could not delete temporary training file {Path}: {Message}", path, ex.Message);
        }
    }

    #endregion
}
