using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.SeltaVex.Identity;

namespace Zalralix.Services;

/// <summary>
/// The outcome of running a trained model against its held-out test split
/// (<c>ITrainingService.EvaluateOnTestSet</c>): how many test cases it was graded
/// on, how many came out right, and the per-case rows behind that ratio.
/// </summary>
/// <param name="ModelId">The model that was evaluated.</param>
/// <param name="Total">How many test cases were actually graded.</param>
/// <param name="Correct">How many of those were classified correctly.</param>
/// <param name="Rows">One row per test case.</param>
/// <param name="Error">
/// Set when the evaluation could not run at all. Null on a normal run.
/// </param>
public record TestSetEvaluation(
    string ModelId,
    int Total,
    int Correct,
    List<TestSetEvaluationRow> Rows,
    string? Error)
{
    /// <summary>
    /// The share of graded cases that came out right, or null when nothing was graded.
    /// </summary>
    public double? Accuracy => Total <= 0 ? null : (double)Correct / Total;
}

/// <summary>
/// The <see cref="ITrainingService"/> for platforms without model training: it reports nothing
/// to train, nothing trained, and <see cref="ITrainingService.IsSupported"/> false.
/// </summary>
public class NoOpTrainingService : ITrainingService
{
    /// <summary>
    /// Reports false so callers can hide training features instead of calling StartTraining, which
    /// throws.
    /// </summary>
    public bool IsSupported => false;
    public bool IsTraining => false;
    public TrainingProgress? LastProgress => null;

    /// <summary>
    /// Empty accessors drop every handler, so no event is ever raised and subscribers are never
    /// kept alive by this service.
    /// </summary>
    public event Action? OnTrainingStateChanged { add { } remove { } }
    public event Action<TrainingProgress>? OnTrainingProgress { add { } remove { } }
    public event Action<TrainingRecord>? OnTrainingCompleted { add { } remove { } }
    public event Action<string>? OnTrainingFailed { add { } remove { } }

    /// <summary>
    /// Each call returns a new empty list, so a caller that adds to it changes nothing shared.
    /// </summary>
    public Task<List<TrainingConfiguration>> GetConfigurations() => Task.FromResult(new List<TrainingConfiguration>());
    /// <summary>
    /// Hands back the configuration it was given unchanged; nothing is stored, so a later
    /// GetConfigurations still returns empty.
    /// </summary>
    public Task<TrainingConfiguration> SaveConfiguration(TrainingConfiguration configuration) => Task.FromResult(configuration);
    /// <summary>
    /// False means nothing was deleted, because nothing is ever stored.
    /// </summary>
    public Task<bool> DeleteConfiguration(string configurationId) => Task.FromResult(false);
    public Task<List<TrainingRecord>> GetRecords() => Task.FromResult(new List<TrainingRecord>());
    public Task<TrainingRecord?> GetRecordForModel(string modelId) => Task.FromResult<TrainingRecord?>(null);
    public Task<List<TrainingRecord>> GetRecordsForConfiguration(string configurationId) => Task.FromResult(new List<TrainingRecord>());
    /// <summary>
    /// All counts are zero and the label map is empty, so a summary screen shows no data rather
    /// than failing.
    /// </summary>
    public Task<TrainingDataSummary> AnalyzeData(TrainingConfiguration configuration, CancellationToken cancellationToken = default) =>
        Task.FromResult(new TrainingDataSummary(new Dictionary<string, int>(), 0, 0, 0, 0, 0));
    public Task<List<TrainingPreviewImage>> GetPreviewImages(TrainingConfiguration configuration, string label, int take, CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<TrainingPreviewImage>());
    /// <summary>
    /// Returns a result with Error set instead of throwing, so the caller can show the message;
    /// Total is zero, so Accuracy is null.
    /// </summary>
    public Task<TestSetEvaluation> EvaluateOnTestSet(string modelId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new TestSetEvaluation(modelId, 0, 0, [], "Model evaluation is not supported on this platform."));

    /// <summary>
    /// Unlike the other members this throws, so a caller must check IsSupported first.
    /// </summary>
    public Task StartTraining(TrainingConfiguration configuration) => throw new NotSupportedException("Model training is not supported on this platform.");
    /// <summary>
    /// Nothing ever runs, so cancelling has nothing to stop.
    /// </summary>
    public void CancelTraining() { }
}

/// <summary>
/// One account as the unlock screen holds it, keyed by its subject.
/// </summary>
public sealed record RememberedAccount(
    string Subject,
        string DisplayName,
    string Email,
    string Initials,
    bool HasPin,
    bool NeedsSignIn,
    DateTimeOffset LastUsed);

/// <summary>
/// For previews and tests: reports no signed-in user and nothing remembered, and every
/// unlock asks for a sign-in.
/// </summary>
public class NoOpUserAccountService : IUserAccountService
{
    /// <summary>
    /// Not available and not signed in, so callers should not expect a user, a token or remembered
    /// accounts.
    /// </summary>
    public bool IsAvailable => false;
    public bool IsSignedIn => false;
    public bool IsOffline => false;

    public event Action? StateChanged { add { } remove { } }

    public UserProfile? CurrentUser => null;
    /// <summary>
    /// A fresh empty collection each time; nothing is ever remembered.
    /// </summary>
    public IReadOnlyList<RememberedAccount> RememberedAccounts => [];

    public Task SignInAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Lock() { }

    /// <summary>
    /// Every unlock asks for a sign-in whatever the subject or PIN, since no PIN is ever kept.
    /// </summary>
    public Task<UnlockResult> Unlock(string subject, string? pin = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(UnlockResult.SignInRequired);

    public bool HasPin(string subject) => false;
    /// <summary>
    /// The PIN is dropped, so HasPin stays false afterwards.
    /// </summary>
    public void SetPin(string subject, string pin) { }
    public void RemovePin(string subject) { }
    public void Forget(string subject) { }

    /// <summary>
    /// Null token: callers must cope with making requests without one.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    public void OpenAccountPortal() { }
    public void OpenRegistration() { }
}

/// <summary>
/// The fallback for platforms and tests that don't wire a password prompt: declines every
/// request, so no password is ever supplied.
/// </summary>
public sealed class NoOpVaultPasswordPrompt : IVaultPasswordPrompt
{
    /// <summary>
    /// Null for both a first request and a retry, so a caller that loops on retry gets null every
    /// time and has to stop on it.
    /// </summary>
    public Task<string?> RequestPassword(string vaultName, bool isRetry) => Task.FromResult<string?>(null);
}

/// <summary>
/// Turns a head's <see cref="CompactMeasurement"/> into the bare
/// <see cref="Jalsavo.DataVault.Entities.Business.Jobs.JobReading"/> the model classifier
/// reads, keeping the artifact and bookkeeping fields out of the way.
/// </summary>
public static class JobReadings
{
    /// <summary>
    /// Folds a head-emitted measurement into the classifier's bare reading.
    /// </summary>
    public static Jalsavo.DataVault.Entities.Business.Jobs.JobReading From(CompactMeasurement measurement)
    {
        // Only values that read as numbers are kept; others are skipped without error.
        var values = new Dictionary<string, double>();
        foreach (var data in measurement.Data.Where(data => IsValueField(data.MetricId)))
            if (Number(data.Value) is { } value)
                values[data.MetricId] = value;

        // A measurement with no identifier gets an empty one rather than null.
        return new Jalsavo.DataVault.Entities.Business.Jobs.JobReading(measurement.Identifier ?? "", values);
    }

    /// <summary>
    /// Whether a field is a real head value rather than an artifact or bookkeeping.
    /// </summary>
    public static bool IsValueField(string metricId) =>
        !ProvenanceFields.IsHiddenField(metricId) &&
        !ProvenanceFields.IsVisibleField(metricId) &&
        // A category id is an identity, not a measured quantity.
        !Jalsavo.DataVault.Entities.Business.Categories.CategoryFields.IsIdField(metricId);

    /// <summary>
    /// JSON routinely re-types numbers, so a value may arrive boxed as any numeric type —
    /// or as a string.
    /// </summary>
    public static double? Number(object? value) => value switch
    {
        double d => double.IsFinite(d) ? d : null,
        float f => double.IsFinite(f) ? f : null,
        int i => i,
        long l => l,
        decimal m => (double)m,
        string s when double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => null
    };
    /// <summary>
    /// The searchable text for one reading's Job node — the Job's name and the node's
    /// name first, then every header value that isn't blank, each as "Label: value"
    /// (the field id standing in when the label is blank). Deduplicated.
    /// </summary>
    public static string[] Tags(Jalsavo.DataVault.Entities.Business.Jobs.Job job, Jalsavo.DataVault.Entities.Business.Jobs.JobNode node)
    {
        // The Job name always comes first, even when blank; only a blank node name is left out.
        var tags = new List<string> { job.Name };
        if (!string.IsNullOrWhiteSpace(node.Name)) tags.Add(node.Name);

        // Without a template snapshot there are no header fields, so only the names are tagged.
        // Header values with no matching field are not tagged.
        foreach (var field in job.TemplateSnapshot?.HeaderFields ?? [])
            if (job.HeaderValues.TryGetValue(field.FieldId, out var value) && !string.IsNullOrWhiteSpace(value))
                tags.Add((string.IsNullOrWhiteSpace(field.Label) ? field.FieldId : field.Label) + ": " + value);

        // Distinct keeps the first of each repeat, so the order stays name, node name, then header
        // values.
        return tags.Distinct().ToArray();
    }
}
