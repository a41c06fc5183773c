/*
 * Analyses image bytes with a chosen recipe and AI model. It also lists the recipes and models,
 * gives the metrics known for a pair, and fetches a measurement's image, optionally from a
 * preferred source.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Jobs;

public interface IJobImageAnalysisService
{
    public const string LabPrefix = "lab.";
    /// <summary>
    /// These three AI metric keys share the ai. prefix as plain strings.
    /// </summary>
    public const string AiLabel = "ai.label";
    public const string AiConfidence = "ai.confidence";
    public const string AiScore = "ai.score";

    bool IsAvailable { get; }
    Task<IReadOnlyList<JobAnalysisChoice>> GetRecipes();
    Task<IReadOnlyList<JobAnalysisChoice>> GetAiModels();
    Task<IReadOnlyList<JobAnalysisMetric>> KnownMetrics(string recipeId, string aiModelId);
    Task<JobImageAnalysisResult> Analyse(byte[] image, string recipeId, string aiModelId, CancellationToken cancellationToken = default);
    Task<byte[]> ImageOf(CompactMeasurement measurement, string? preferredSourceId = null);
}
