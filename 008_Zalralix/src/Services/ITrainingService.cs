/*
 * Manages model training: saved configurations and their records, data analysis and preview images
 * for a configuration, and test-set evaluation of a model. StartTraining and CancelTraining
 * control a run, which is reported through IsTraining, LastProgress and four events.
 */
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Services;

public interface ITrainingService
{
    bool IsSupported { get; }
    bool IsTraining { get; }
    /// <summary>
    /// Holds a TrainingProgress that can be read at any time, alongside the OnTrainingProgress
    /// event.
    /// </summary>
    TrainingProgress LastProgress { get; }
    event Action? OnTrainingStateChanged;
    event Action<TrainingProgress>? OnTrainingProgress;
    event Action<TrainingRecord>? OnTrainingCompleted;
    /// <summary>
    /// A failure arrives as a string, not as an exception.
    /// </summary>
    event Action<string>? OnTrainingFailed;
    Task<List<TrainingConfiguration>> GetConfigurations();
    Task<TrainingConfiguration> SaveConfiguration(TrainingConfiguration configuration);
    Task<bool> DeleteConfiguration(string configurationId);
    Task<List<TrainingRecord>> GetRecords();
    Task<TrainingRecord> GetRecordForModel(string modelId);
    Task<List<TrainingRecord>> GetRecordsForConfiguration(string configurationId);
    Task<TrainingDataSummary> AnalyzeData(TrainingConfiguration configuration, CancellationToken cancellationToken = default);
    /// <summary>
    /// The take argument limits how many preview images are requested for the given label.
    /// </summary>
    Task<List<TrainingPreviewImage>> GetPreviewImages(TrainingConfiguration configuration, string label, int take, CancellationToken cancellationToken = default);
    Task<TestSetEvaluation> EvaluateOnTestSet(string modelId, CancellationToken cancellationToken = default);
    Task StartTraining(TrainingConfiguration configuration);
    void CancelTraining();
}
