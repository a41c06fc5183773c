using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// Collects a dataset's labelled measurements and renders each one's image through its source's recipes, producing <see cref="TrainingImage"/>
/// PNGs for training.<para>Measurements are found by matching the label category's field values and bundle defaults rather than by scanning every
/// measurement.</para><para>Everything storage- and imaging-bound lives here so <see cref="TrainingJobService"/> stays a resumable phase machine.</para>
/// </summary>
public class TrainingDataBuilder {
  private IDbProvider _dbProvider;
  private ImageRecipePreprocessor _preprocessor;

  public TrainingDataBuilder(IDbProvider dbProvider, ImageRecipePreprocessor preprocessor) { _dbProvider = dbProvider; _preprocessor = preprocessor; }

  /// <summary>
  /// Every storage call goes through this property, so an uninitialised database fails with a clear
  /// error before any query runs.
  /// </summary>
  private string VaultId => _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

  /// <summary>Snapshots each source's recipe — its current steps and name — for the job's provenance record: what the model was trained on is then
  /// unchanged by later edits to the recipes.</summary>
  public async Task<List<PredictionModelSourceRecipe>> SnapshotRecipes(TrainingConfiguration configuration) {
    var snapshots = new List<PredictionModelSourceRecipe>();
    foreach (var sourceId in configuration.ImageSourceIds) {
      // A source with no assigned recipe is left out of the snapshot.
      if (!configuration.ImageSourceRecipeIds.TryGetValue(sourceId, out var recipeId))
        continue;
      // A recipe that has been deleted since configuration aborts the whole snapshot instead of
      // silently omitting the source.
      var recipe = await _dbProvider.ImageRecipeDb.GetRecipe(recipeId)
        ?? throw new InvalidOperationException($"The Image Lab recipe for source \"{AiImageSources.Label(sourceId)}\" no longer exists.");
      snapshots.Add(new PredictionModelSourceRecipe { SourceId = sourceId, RecipeName = recipe.Name, Steps = recipe.Steps });
    }
    return snapshots;
  }

  /// <summary>Builds the training and validation image sets from the collected candidates. With <paramref name="renderImages"/> each candidate is
  /// rendered through the sources; without it the images carry only identifier and label.<para>Recipes are compiled once from
  /// <paramref name="sourceRecipes"/> before anything is rendered.</para></summary>
  public async Task<BuiltData> Build(TrainingConfiguration configuration, bool renderImages, IReadOnlyList<PredictionModelSourceRecipe> sourceRecipes, Action<int, int>? renderProgress = null, CancellationToken cancellationToken = default) {
    // All configured sources are combined into one composite id, which every candidate is rendered
    // against.
    var sourceId = CompositeImageSource.MakeId(configuration.ImageSourceIds);
    var recipes = _preprocessor.CompileSourceRecipes(sourceRecipes);

    var (candidates, skippedWithoutImage) = await CollectCandidates(configuration, cancellationToken);
    var (training, validation, excludedTest, skippedUnassigned) = Split(configuration, candidates);

    // The counts are of what gets labelled, so a measurement that could not be rendered below is removed again.
    var labelCounts = training.Concat(validation).GroupBy(candidate => candidate.Label).ToDictionary(group => group.Key, group => group.Count());

    var trainingImages = new List<TrainingImage>();
    var validationImages = new List<TrainingImage>();

    if (renderImages) {
      var total = training.Count + validation.Count;
      var current = 0;
      // Training candidates are rendered first, then validation. Progress runs over both, so it
      // ends at training plus validation.
      foreach (var (candidate, target) in training.Select(candidate => (candidate, trainingImages)).Concat(validation.Select(candidate => (candidate, validationImages)))) {
        cancellationToken.ThrowIfCancellationRequested();

        TrainingImage? image;
        try {
          image = await RenderCandidate(candidate, sourceId, recipes, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) {
          // One corrupt stored image must not abort every other render.
          RLog.Warning("Skipping training candidate {MeasurementId}: {Message}", candidate.Measurement.Identifier ?? "?", exception.Message);
          image = null;
        }

        if (image == null) {
          skippedWithoutImage++;
          // The label is always present in labelCounts, because every candidate here was counted
          // above. A count can drop to zero, and the entry stays.
          labelCounts[candidate.Label]--;
        }
        else {
          target.Add(image);
        }

        renderProgress?.Invoke(++current, total);
      }
    }
    else {
      // Without rendering, each image has an empty byte array. A missing identifier becomes an
      // empty string.
      trainingImages.AddRange(training.Select(candidate => new TrainingImage(candidate.Measurement.Identifier ?? "", candidate.Label, [])));
      validationImages.AddRange(validation.Select(candidate => new TrainingImage(candidate.Measurement.Identifier ?? "", candidate.Label, [])));
    }

    var summary = new TrainingDataSummary(labelCounts, trainingImages.Count, validationImages.Count, excludedTest, skippedWithoutImage, skippedUnassigned);
    return new BuiltData(trainingImages, validationImages, summary);
  }

  /// <summary>Renders one measurement's source image. <c>null</c> when the render produced no data.</summary>
  public async Task<TrainingImage?> RenderCandidate(Candidate candidate, string sourceId, IReadOnlyDictionary<string, ImageRecipePreprocessor.CompiledRecipe> recipes, CancellationToken cancellationToken = default) {
    var png = await _preprocessor.RenderPng(candidate.Measurement, sourceId, recipes, fileId => _dbProvider.MeasurementsDb.LoadFile(VaultId, fileId), cancellationToken);
    // An empty or null render counts as no image, and the caller then skips the candidate.
    return png is { Length: > 0 }
      ? new TrainingImage(candidate.Measurement.Identifier ?? "", candidate.Label, png)
      : null;
  }

  /// <summary>Every measurement carrying one of the label category's instances, either directly or through its bundle's defaults, optionally narrowed
  /// by the per-category filters. Measurements that don't carry every part of the configured source are counted as skipped.</summary>
  public async Task<(List<Candidate> Candidates, int SkippedWithoutImage)> CollectCandidates(TrainingConfiguration configuration, CancellationToken cancellationToken = default) {
    var sourceId = CompositeImageSource.MakeId(configuration.ImageSourceIds);
    if (string.IsNullOrEmpty(sourceId)) throw new InvalidOperationException("No image source configured.");

    var labelInstances = await _dbProvider.CategoryDb.GetInstances(VaultId, configuration.LabelCategoryId);
    // Instances without an identifier cannot be labels. A repeated identifier makes ToDictionary
    // throw.
    var labelNamesByInstanceId = labelInstances.Where(instance => instance.Identifier != null).ToDictionary(instance => instance.Identifier!, instance => instance.Name);
    // Dataset instances without a system key give no split assignment, so measurements naming them
    // end up unassigned.
    var splitKeysByInstanceId = (await _dbProvider.CategoryDb.GetInstances(VaultId, "ai_dataset"))
      .Where(instance => instance != null && instance.Identifier != null && instance.SystemKey != null)
      .ToDictionary(instance => instance.Identifier!, instance => instance.SystemKey!);
    // Each bundle maps category to default instance. Bundles without an identifier are unreachable
    // from a measurement and are dropped.
    var bundleDefaults = (await _dbProvider.MeasurementsDb.GetMeasurementBundles(VaultId))
      .Where(bundle => bundle.Identifier != null)
      .ToDictionary(bundle => bundle.Identifier!, bundle => bundle.CategoryDefaults.ToDictionary(stored => stored.CategoryId, stored => stored.InstanceId));

    // The query matches the label field's values directly, plus every bundle whose default names one of the label's instances.
    var caseFieldKey = CategoryFields.IdFieldKey(configuration.LabelCategoryId);
    var labelFieldMatches = labelNamesByInstanceId.Keys.Select(instanceId => new CompactFieldMatch(caseFieldKey, instanceId)).ToList();
    var bundleDefaultMatches = bundleDefaults
      .Where(pair => pair.Value.TryGetValue(configuration.LabelCategoryId, out var instanceId) && labelNamesByInstanceId.ContainsKey(instanceId))
      .Select(pair => new BundleDefaultMatch(pair.Key, caseFieldKey)).ToList();

    var candidates = new List<Candidate>();
    var skippedWithoutImage = 0;

    await foreach (var compact in _dbProvider.MeasurementsDb.FindCompactMeasurementsForCategory(VaultId, labelFieldMatches, bundleDefaultMatches, 0, int.MaxValue, cancellationToken)) {
      var instanceId = ResolveInstance(compact, configuration.LabelCategoryId, bundleDefaults);
      // Measurements that resolve to nothing, or to an instance outside the label category, are
      // left out without being counted as skipped.
      if (instanceId == null || !labelNamesByInstanceId.TryGetValue(instanceId, out var label))
        continue;
      if (!MatchesFilters(compact, configuration.CategoryFilters, bundleDefaults))
        continue;

      // Only measurements that pass the label and filter checks are counted as lacking an image.
      if (!CompositeImageSource.CarriesAllParts(compact, sourceId)) {
        skippedWithoutImage++;
        continue;
      }

      // The split assignment is the system key of the AI dataset category's instance the measurement names, if any.
      var datasetInstanceId = ResolveInstance(compact, "ai_dataset", bundleDefaults);
      var splitKey = datasetInstanceId != null ? splitKeysByInstanceId.GetValueOrDefault(datasetInstanceId) : null;
      candidates.Add(new Candidate(compact, label, splitKey));
    }

    return (candidates, skippedWithoutImage);
  }

  /// <summary>Test-split members never train; with a designated split the rest keep theirs and unassigned measurements contribute to neither set.
  /// Otherwise a random hold-out keeps one training example of each label and puts a share of the rest into validation.</summary>
  static (List<Candidate> Training, List<Candidate> Validation, int ExcludedTest, int SkippedUnassigned) Split(TrainingConfiguration configuration, List<Candidate> candidates) {
    // Test members are counted in both modes and never reach either set.
    var excludedTest = candidates.Count(candidate => candidate.SplitKey == "test");

    if (configuration.SplitMode == TrainingSplitMode.Designated) {
      var designatedTraining = candidates.Where(candidate => candidate.SplitKey == "training").ToList();
      var designatedValidation = candidates.Where(candidate => candidate.SplitKey == "validation").ToList();
      // Only candidates with no split key are counted as unassigned. A key other than the three
      // named ones lands in neither set and in no count.
      var skipped = candidates.Count(candidate => candidate.SplitKey == null);
      return (designatedTraining, designatedValidation, excludedTest, skipped);
    }

    var eligible = candidates.Where(candidate => candidate.SplitKey != "test").ToList();
    // With fewer than two eligible candidates, everything goes to training and validation stays
    // empty. No unassigned count is reported in this mode.
    if (eligible.Count < 2) return (eligible, [], excludedTest, 0);

    // The Random is unseeded, so each call produces a different hold-out.
    var random = new Random();
    var validation = new List<Candidate>();
    var pool = new List<Candidate>();
    foreach (var group in eligible.GroupBy(candidate => candidate.Label)) {
      var items = group.OrderBy(_ => random.Next()).ToList();
      // The list named validation gathers one candidate per label, and the return below puts it
      // into the training set. That guarantees each label at least one training example.
      validation.Add(items[0]); // every label keeps at least one training example
      pool.AddRange(items.Skip(1));
    }
    // Example: 10 eligible candidates with a validation fraction of 0.2 give round(2.0) = 2, which
    // the clamp holds within 1..9. Math.Round rounds midpoints to even by default, so 12.5 becomes
    // 12. The clamp keeps at least one candidate on each side.
    var validationTarget = Math.Clamp((int) Math.Round(eligible.Count * configuration.ValidationFraction), 1, eligible.Count - 1);
    // The target can never take more than the pool holds. With 3 labels among 10 candidates the
    // pool has 7, so a target of 2 stands. With 10 labels over 10 candidates the pool is empty and
    // validation gets nothing.
    validationTarget = Math.Min(validationTarget, pool.Count);
    var ordered = pool.OrderBy(_ => random.Next()).ToList();
    return (validation.Concat(ordered.Skip(validationTarget)).ToList(), ordered.Take(validationTarget).ToList(), excludedTest, 0);
  }

  /// <summary>The value the measurement names for a category: its own first, else its bundle's default.</summary>
  static string? ResolveInstance(CompactMeasurement measurement, string categoryId, Dictionary<string, Dictionary<string, string>> bundleDefaults) {
    // An empty own value is treated as absent, so the bundle default applies.
    if (((measurement.GetDataFor(CategoryFields.IdFieldKey(categoryId)))?.ToString() is { Length: > 0 } own)) return own;
    return measurement.MeasurementBundleId != null && bundleDefaults.TryGetValue(measurement.MeasurementBundleId, out var defaults)
      ? defaults.GetValueOrDefault(categoryId) : null;
  }

  /// <summary>A conjunction across categories, a disjunction within one. An empty filter list matches everything; a set one never matches a
  /// measurement where the category resolves to nothing.</summary>
  static bool MatchesFilters(CompactMeasurement measurement, Dictionary<string, List<string>> filters, Dictionary<string, Dictionary<string, string>> bundleDefaults) {
    foreach (var (categoryId, allowedValues) in filters) {
      // An empty allowed list disables that category's filter rather than excluding everything.
      if (allowedValues.Count == 0) continue;
      var instanceId = ResolveInstance(measurement, categoryId, bundleDefaults);
      if (instanceId == null || !allowedValues.Contains(instanceId)) return false;
    }
    return true;
  }

  /// <summary>A labelled measurement in its compact form, with the split key its dataset category assigned (<c>"training"</c>, <c>"validation"</c>,
  /// <c>"test"</c>) or <c>null</c> when it has none.</summary>
  public sealed record Candidate(CompactMeasurement Measurement, string Label, string? SplitKey);

  public sealed record BuiltData(List<TrainingImage> Training, List<TrainingImage> Validation, TrainingDataSummary Summary);
}
