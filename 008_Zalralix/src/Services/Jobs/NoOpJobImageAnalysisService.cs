namespace Zalralix.Services.Jobs;

/// <summary>
/// The image analysis used wherever image analysis isn't wired. A job that asks for analysis
/// is told it can't have it rather than being given a made-up result.
/// </summary>
public sealed class NoOpJobImageAnalysisService : IJobImageAnalysisService
{
    /// <summary>
    /// Callers are expected to check this before offering analysis, so every other member here only
    /// ever returns empty or failing results.
    /// </summary>
    public bool IsAvailable => false;

    public Task<IReadOnlyList<JobAnalysisChoice>> GetRecipes()
        => Task.FromResult<IReadOnlyList<JobAnalysisChoice>>(Array.Empty<JobAnalysisChoice>());

    public Task<IReadOnlyList<JobAnalysisChoice>> GetAiModels()
        => Task.FromResult<IReadOnlyList<JobAnalysisChoice>>(Array.Empty<JobAnalysisChoice>());

    public Task<IReadOnlyList<JobAnalysisMetric>> KnownMetrics(string recipeId, string aiModelId)
        => Task.FromResult<IReadOnlyList<JobAnalysisMetric>>(Array.Empty<JobAnalysisMetric>());

    /// <summary>
    /// The image is not looked at; the result always carries an error, so a job shows why analysis
    /// failed instead of storing a made-up value.
    /// </summary>
    public Task<JobImageAnalysisResult> Analyse(byte[] image, string recipeId, string aiModelId, CancellationToken cancellationToken = default)
        => Task.FromResult(new JobImageAnalysisResult { Error = "Image analysis is not available here." });

    /// <summary>
    /// Null, not an empty array, so a caller can tell no image from an empty one.
    /// </summary>
    public Task<byte[]> ImageOf(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement, string preferredSourceId = null)
        => Task.FromResult<byte[]>(null);
}
