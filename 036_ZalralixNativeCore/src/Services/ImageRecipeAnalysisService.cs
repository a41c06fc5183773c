/*
 * Runs an image recipe over every measurement in a bundle and stores one outcome per measurement.
 * ApplyToBundle compiles the recipe's steps and replaces any earlier activation of the same recipe
 * on the bundle. It then streams the sorted measurements through the image loader and pipeline
 * runner, upserting a result for each, and finally saves the activation with the metric
 * descriptors it collected. GetStatus reads those results back and compares the stored recipe hash
 * with a fresh ComputeRecipeHash to flag stale or deleted recipes. Every async method waits for
 * the data provider to initialise before touching storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalralix.ImageLab;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.SeltaVex;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Native <see cref="IImageRecipeAnalysisService"/>: applies an
/// <see cref="ImageRecipe"/> (compiled into <see cref="ImageLabStep"/> instances via the
/// step registry) to a bundle's measurements and persists the outputs as
/// <see cref="ImageRecipeResult"/> rows keyed by (activation, measurement, recipe hash).
/// </summary>
public class ImageRecipeAnalysisService : IImageRecipeAnalysisService
{
    private readonly IDbProvider m_DataProvider;
    private readonly IMeasurementService m_MeasurementService;
    private readonly ImageLabStepRegistry m_StepRegistry;
    private readonly ImageLabPipelineRunner m_PipelineRunner;

    public ImageRecipeAnalysisService(IDbProvider dbProvider,
        IMeasurementService measurementService,
        ImageLabStepRegistry registry,
        ImageLabPipelineRunner runner)
    {
        m_DataProvider = dbProvider;
        m_MeasurementService = measurementService;
        m_StepRegistry = registry;
        m_PipelineRunner = runner;
    }

    /// <summary>
    /// Returns activations of every recipe on the bundle, not only one recipe's.
    /// </summary>
    public async Task<List<ImageRecipeActivation>> GetActivations(string bundleId)
    {
        await m_DataProvider.WaitForInitialization();
        return await m_DataProvider.ImageRecipeDb.GetActivations(m_DataProvider.VaultId, bundleId);
    }

    public async Task<ImageRecipeActivation> ApplyToBundle(ImageRecipe recipe, string bundleId,
        ImageLabSource source, Action<int, int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await m_DataProvider.WaitForInitialization();
        string vaultId = m_DataProvider.VaultId;

        // A missing bundle throws before any activation is deleted or added.
        MeasurementBundle? bundle = await m_MeasurementService.GetMeasurementBundle(bundleId)
            ?? throw new InvalidOperationException($"Bundle {bundleId} not found.");

        // Compile steps
        List<string> unknown;
        var steps = ImageLabRecipeCodec.ToSteps(recipe, m_StepRegistry, out unknown);
        // Unknown steps are rejected before the old activation is replaced, so a recipe with
        // unknown steps leaves the bundle's previous activation and results in place.
        if (unknown.Count > 0)
            throw new InvalidOperationException($"The recipe contains unknown steps: {string.Join(", ", unknown)}");

        // Clear previous activation for this recipe.
        var previous = await m_DataProvider.ImageRecipeDb.GetActivations(vaultId, bundleId);
        // A recipe with a null identifier gets an empty RecipeId on save, so its earlier
        // activations do not match here unless their stored RecipeId is null.
        foreach (var old in previous)
        {
            if (old.RecipeId == recipe.Identifier && old.Identifier != null)
                await m_DataProvider.ImageRecipeDb.DeleteActivation(vaultId, old.Identifier);
        }

        // The hash stored here is the baseline that GetStatus later compares against to report
        // Stale.
        var activation = await m_DataProvider.ImageRecipeDb.AddActivation(vaultId, new ImageRecipeActivation
        {
            BundleId = bundleId,
            RecipeId = recipe.Identifier ?? "",
            RecipeName = recipe.Name,
            SourceId = source.Id,
            SourceLabel = source.Label,
            SourceIsHeightmap = source.IsHeightmap,
            RecipeHash = ComputeRecipeHash(recipe)
        });

        var loader = new ImageLabImageLoader(m_MeasurementService);
        // total feeds only the progress callback; done counts every measurement visited, including
        // ones whose result is not saved.
        int total = await m_MeasurementService.GetMeasurementCount(bundle, cancellationToken);
        int done = 0;
        var sorted = m_MeasurementService.GetSortedMeasurements(bundle, null, true, cancellationToken);

        await foreach (CompactMeasurement measurement in sorted)
        {
            // On cancellation, the activation and the results saved so far stay in storage, but
            // the final UpdateActivation with the collected metrics is skipped.
            cancellationToken.ThrowIfCancellationRequested();

            // Each result carries the activation's hash, so results can be matched to the recipe
            // version that produced them.
            var result = new ImageRecipeResult { ActivationId = activation.Identifier, MeasurementId = measurement.Identifier ?? "", RecipeHash = activation.RecipeHash };
            try
            {
                LayerStack? stack = await loader.LoadFromMeasurement(measurement, source, cancellationToken);
                // A missing image source is stored as an error, so GetStatus counts the
                // measurement as failed.
                if (stack == null) result.Error = "Image source not present";
                else
                {
                    ImageLabRunResult run = await m_PipelineRunner.Run(stack, steps, cancellationToken);
                    foreach (var stage in run.Stages)
                    {
                        // A later stage's error overwrites an earlier one, so only the last error
                        // is kept.
                        if (stage.Error != null) result.Error = stage.Error;
                        // Metric ids shared across stages resolve to the later stage's value.
                        foreach (ImageLabMetric m in stage.Metrics) result.Values[m.Id] = m.Value;
                        result.Warnings.AddRange(stage.Warnings);
                    }
                    // Descriptors come from the first measurement that produced any value. Later
                    // measurements never change them, even if their stages emit other metrics.
                    if (activation.Metrics.Count == 0 && result.Values.Count > 0)
                        activation.Metrics = run.Stages.SelectMany(stage => stage.Metrics).Select(metric => new ImageRecipeActivationMetric { Key = metric.Id, Label = metric.Label, Unit = metric.Unit }).ToList();
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the whole run instead of being stored as a
                // per-measurement error.
                throw;
            }
            catch (Exception exc)
            {
                RLog.Error(exc, "Image recipe failed for measurement {MeasurementId}", measurement.Identifier ?? "?");
                result.Error = exc.Message;
            }

            // Results without a measurement id are dropped, because they would have an empty key.
            if (!string.IsNullOrEmpty(result.MeasurementId))
                await m_DataProvider.ImageRecipeDb.UpsertResult(vaultId, result);
            progress?.Invoke(++done, total);
        }

        // Persist the metric list collected while running.
        await m_DataProvider.ImageRecipeDb.UpdateActivation(vaultId, activation);
        return activation;
    }

    public async Task RemoveActivation(string activationId)
    {
        await m_DataProvider.WaitForInitialization();
        await m_DataProvider.ImageRecipeDb.DeleteActivation(m_DataProvider.VaultId, activationId);
    }

    /// <summary>
    /// Stable hash of the recipe's step list (type, enabled flag and parameters).
    /// </summary>
    public async Task<ImageRecipeActivationStatus> GetStatus(ImageRecipeActivation activation)
    {
        await m_DataProvider.WaitForInitialization();
        // Assumes the activation has been persisted; a null Identifier is passed on unchecked.
        var results = await m_DataProvider.ImageRecipeDb.GetResultsForActivation(m_DataProvider.VaultId, activation.Identifier!);
        var failed = results.Values.Where(result => result.Error != null).ToList();
        var recipe = await m_DataProvider.ImageRecipeDb.GetRecipe(activation.RecipeId);
        // For the most common error, GroupBy keeps first-seen order and OrderByDescending is
        // stable, so on a tie in count the error seen first wins.
        return new ImageRecipeActivationStatus(
            results.Count - failed.Count,
            failed.Count,
            failed.GroupBy(result => result.Error).OrderByDescending(group => group.Count()).FirstOrDefault()?.Key,
            RecipeDeleted: recipe is null,
            Stale: recipe is not null && ComputeRecipeHash(recipe) != activation.RecipeHash);
    }

    /// <summary>
    /// Only step order, TypeId, Enabled and ParametersJson feed the hash; renaming the recipe or
    /// changing its identifier leaves it unchanged, while reordering steps changes it.
    /// </summary>
    public static string ComputeRecipeHash(ImageRecipe recipe)
    {
        var sb = new StringBuilder();
        foreach (var step in recipe.Steps)
        {
            // For example, a step "blur" that is enabled with parameters "{}" contributes the line
            // "blur|True|{}\n", since a bool appends as True or False.
            sb.Append(step.TypeId).Append('|').Append(step.Enabled).Append('|').Append(step.ParametersJson).Append('\n');
        }
        // Returns the SHA-256 digest as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
