/*
 * Manages categories, their instances, links between instances, and the category values stored on
 * measurements and measurement bundles, using a category database and a measurements database from
 * one provider. Each public method that touches storage first waits for the provider to initialise
 * to get the vault id, and then works only within that vault. Deleting or renaming a category or
 * instance also updates measurement assignments, links and bundle metadata, in the order each
 * method sets. Structural changes raise OnCategoriesChanged, and assignment changes raise
 * OnAssignmentsChanged with the bundle identifier. When a provenance source is present, created
 * and updated definitions record it, and assignments also add modified-by and modified-at metrics
 * to the bundle.
 */
using Zalralix.Services;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Database;
using Schema;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Native <see cref="ICategoryService"/> implementation. Categories, instances and links are kept in
/// the category database, per-measurement assignments use the category meta fields stored on the
/// measurements themselves, and bundle defaults are reference-only entries on the bundles.
/// Categories and instances record provenance through the supplied <see cref="IProvenanceSource"/>.
/// </summary>
public class CategoryService : ICategoryService
{
    private readonly IDbProvider _dbProvider;
    /// <summary>
    /// Optional. When it is null, DefinitionChanges gets null, AssignToMeasurements passes no
    /// person, and the modified-by and modified-at metrics are not added.
    /// </summary>
    private readonly IProvenanceSource? _provenance;

    public CategoryService(IDbProvider dbProvider, IProvenanceSource? provenance = null)
    {
        _dbProvider = dbProvider;
        _provenance = provenance;
    }

    /// <summary>
    /// Both events are invoked synchronously, and only after the store writes for the operation
    /// have completed.
    /// </summary>
    public event Action? OnCategoriesChanged;
    public event Action<string>? OnAssignmentsChanged;

    /// <summary>
    /// These properties are resolved from the provider on each access rather than captured in the
    /// constructor.
    /// </summary>
    private ICategoryDbService CategoryDb => _dbProvider.CategoryDb;
    private IMeasurementsDbService MeasurementsDb => _dbProvider.MeasurementsDb;

    /// <summary>
    /// Waits for the provider to initialise and then throws InvalidOperationException if there is
    /// still no vault id. Every database call below is scoped by this id.
    /// </summary>
    private async Task<string> GetVaultId()
    {
        await _dbProvider.WaitForInitialization();
        return _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");
    }

    // ---------------------------------------------------------------- categories

    public async Task<List<CategoryDefinition>> GetCategories()
    {
        string vaultId = await GetVaultId();
        return await CategoryDb.GetCategories(vaultId);
    }

    public async Task<CategoryDefinition> CreateCategory(string name, string icon, string color,
        CategoryKind kind = CategoryKind.Category, bool isNumeric = false)
    {
        // The dataset kind is rejected before any database access, so no category of that kind can
        // be created through this method.
        if (kind == CategoryKind.Dataset)
            throw new UserMessageException("The AI dataset category is fixed and cannot be created.");
        string vaultId = await GetVaultId();
        var existing = await CategoryDb.GetCategories(vaultId);
        // The name is trimmed but the icon and colour are kept as given. IsNumeric is honoured
        // only for labels. SortOrder puts the new category after every existing one: with sort
        // orders 1, 4 and 2 it gets 5, and in an empty vault it gets 1.
        var category = new CategoryDefinition
        {
            Name = name.Trim(),
            Icon = icon,
            Color = color,
            Kind = kind,
            IsNumeric = kind == CategoryKind.Label && isNumeric,
            SortOrder = existing.Count == 0 ? 1 : existing.Max(c => c.SortOrder) + 1,
            Provenance = DefinitionChanges.ForCreate(_provenance)
        };
        // The method returns what the store hands back, not the local object.
        var created = await CategoryDb.AddCategory(vaultId, category);
        OnCategoriesChanged?.Invoke();
        return created;
    }

    public async Task UpdateCategory(CategoryDefinition category)
    {
        string vaultId = await GetVaultId();
        // The stored copy, not the argument, decides whether the category is a system category and
        // which kind it had.
        var existing = await CategoryDb.GetCategory(vaultId, category.Identifier)
            ?? throw new InvalidOperationException($"Unknown category {category.Identifier}.");
        if (existing.IsSystem && existing.Name != category.Name)
            throw new UserMessageException("System categories cannot be renamed.");
        if (existing.Kind != category.Kind)
            throw new UserMessageException("The kind of a category cannot be changed.");
        // Only switching numeric on is checked: every existing instance name must pass
        // IsNumericName, and the first one that fails is named in the error. Switching it off is
        // not checked.
        if (category.IsNumeric && !existing.IsNumeric)
        {
            var offending = (await CategoryDb.GetInstances(vaultId, category.Identifier))
                .FirstOrDefault(instance => !CategoryRules.IsNumericName(instance.Name));
            if (offending is not null)
                throw new UserMessageException("Instance \"{0}\" is not a number.", offending.Name);
        }
        // Provenance is derived from the stored and incoming versions before the write, so the
        // saved record carries it.
        category.Provenance = DefinitionChanges.ForUpdate(_provenance, existing, category, existing.Provenance);
        await CategoryDb.UpdateCategory(vaultId, category);
        // Bundle metric labels follow a rename only for non-system categories. For system
        // categories, EnsureBundleMetaMetric uses the metric id as the label, so there is nothing
        // to rename.
        if (!category.IsSystem && existing.Name != category.Name)
            await RenameCategoryMetricInBundles(vaultId, category);
        OnCategoriesChanged?.Invoke();
    }

    public async Task DeleteCategory(CategoryDefinition category)
    {
        // The flag on the argument is checked, before the vault id is fetched.
        if (category.IsSystem)
            throw new UserMessageException("System categories cannot be deleted.");
        string vaultId = await GetVaultId();
        // The key is computed once and reused both for clearing measurement values and for
        // removing the bundle metric.
        string metaFieldKey = CategoryFields.MetaFieldKey(category);
        // For each instance, measurement assignments are cleared and its links are removed. Then
        // all instances are deleted in bulk, bundle metrics and defaults are stripped, and the
        // category record is deleted last.
        foreach (var instance in await CategoryDb.GetInstances(vaultId, category.Identifier))
        {
            await MeasurementsDb.ClearCategoryInstanceAssignments(vaultId, category.Identifier,
                metaFieldKey, instance.Identifier);
            await CategoryDb.RemoveLinksForInstance(vaultId, instance.Identifier);
        }
        await CategoryDb.DeleteInstancesByCategory(vaultId, category.Identifier);
        await RemoveCategoryFromBundles(vaultId, category.Identifier, metaFieldKey);
        await CategoryDb.DeleteCategory(vaultId, category.Identifier);
        OnCategoriesChanged?.Invoke();
    }

    // ---------------------------------------------------------------- instances

    public async Task<List<CategoryInstance>> GetInstances(string? categoryId = null)
    {
        string vaultId = await GetVaultId();
        return await CategoryDb.GetInstances(vaultId, categoryId);
    }

    public async Task<CategoryInstance> GetOrCreateInstanceByName(string categoryId, string name)
    {
        string vaultId = await GetVaultId();
        string trimmed = name.Trim();
        // The lookup ignores case and trims both sides, so an existing " Red " is returned for
        // "red" instead of creating a duplicate. Because the lookup runs before the category
        // checks, existing instances are returned even for categories that do not allow creation.
        var existing = (await CategoryDb.GetInstances(vaultId, categoryId))
            .FirstOrDefault(instance => string.Equals(instance.Name.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;
        var category = await CategoryDb.GetCategory(vaultId, categoryId)
            ?? throw new InvalidOperationException($"Unknown category {categoryId}.");
        // Creating is allowed only after no match is found, and only if the category allows new
        // instances and the name is valid for it, such as numeric labels needing a number.
        if (!CategoryRules.AllowsCreatingInstances(category))
            throw new UserMessageException("The AI dataset instances are fixed and cannot be extended.");
        if (!CategoryRules.IsValidInstanceName(category, trimmed))
            throw new UserMessageException("\"{0}\" is not a number. Numeric labels require names like \"1.5\".", trimmed);
        var created = await CategoryDb.AddInstance(vaultId, new CategoryInstance
        {
            CategoryId = categoryId,
            Name = trimmed,
            Provenance = DefinitionChanges.ForCreate(_provenance)
        });
        OnCategoriesChanged?.Invoke();
        return created;
    }

    public async Task UpdateInstance(CategoryInstance instance)
    {
        string vaultId = await GetVaultId();
        var existing = await CategoryDb.GetInstance(vaultId, instance.Identifier)
            ?? throw new InvalidOperationException($"Unknown category instance {instance.Identifier}.");
        // The rename rules apply only when the name changes. If the category cannot be found, the
        // numeric-name check is skipped.
        if (existing.Name != instance.Name)
        {
            if (existing.SystemKey != null)
                throw new UserMessageException("System instances cannot be renamed.");
            var category = await CategoryDb.GetCategory(vaultId, instance.CategoryId);
            if (category is not null && !CategoryRules.IsValidInstanceName(category, instance.Name))
                throw new UserMessageException("\"{0}\" is not a number. Numeric labels require names like \"1.5\".", instance.Name);
        }
        instance.Provenance = DefinitionChanges.ForUpdate(_provenance, existing, instance, existing.Provenance);
        await CategoryDb.UpdateInstance(vaultId, instance);
        // After the instance is saved, compact measurements that carry this instance get the new
        // name under the category's meta field key. This step is skipped if the category no longer
        // exists.
        if (existing.Name != instance.Name)
        {
            var category = await CategoryDb.GetCategory(vaultId, instance.CategoryId);
            if (category is not null)
                await MeasurementsDb.RenameCategoryInstanceInCompactMeasurements(vaultId, instance.CategoryId,
                    CategoryFields.MetaFieldKey(category), instance.Identifier, instance.Name);
        }
        OnCategoriesChanged?.Invoke();
    }

    /// <summary>
    /// Mutates the passed instance. If no stored copy is found, the provenance update falls back to
    /// the instance's own provenance.
    /// </summary>
    public async Task SetArchived(CategoryInstance instance, bool archived)
    {
        if (instance.SystemKey != null)
            throw new UserMessageException("System instances cannot be archived.");
        string vaultId = await GetVaultId();
        var existing = await CategoryDb.GetInstance(vaultId, instance.Identifier);
        instance.IsArchived = archived;
        instance.Provenance = DefinitionChanges.ForUpdate(_provenance, existing, instance,
            existing?.Provenance ?? instance.Provenance);
        await CategoryDb.UpdateInstance(vaultId, instance);
        OnCategoriesChanged?.Invoke();
    }

    /// <summary>
    /// Counts only direct assignments to this instance, unlike CountMeasurementsForInstance, which
    /// also follows links and bundle defaults.
    /// </summary>
    public async Task<int> CountAssignedMeasurements(CategoryInstance instance)
    {
        string vaultId = await GetVaultId();
        return await MeasurementsDb.CountCompactMeasurementsForInstance(vaultId, instance.CategoryId,
            instance.Identifier);
    }

    public async Task DeleteInstance(CategoryInstance instance)
    {
        if (instance.SystemKey != null)
            throw new UserMessageException("System instances cannot be deleted.");
        string vaultId = await GetVaultId();
        // The order is: clear measurement values, drop bundle defaults that point to this
        // instance, remove links, then delete the instance itself. The bundle meta metric is kept
        // because the category still exists.
        var category = await CategoryDb.GetCategory(vaultId, instance.CategoryId);
        if (category is not null)
            await MeasurementsDb.ClearCategoryInstanceAssignments(vaultId, instance.CategoryId,
                CategoryFields.MetaFieldKey(category), instance.Identifier);
        await RemoveInstanceFromBundleDefaults(vaultId, instance.Identifier);
        await CategoryDb.RemoveLinksForInstance(vaultId, instance.Identifier);
        await CategoryDb.DeleteInstance(vaultId, instance.Identifier);
        OnCategoriesChanged?.Invoke();
    }

    // ---------------------------------------------------------------- cross-category links

    public async Task<List<CategoryLink>> GetLinks()
    {
        string vaultId = await GetVaultId();
        return await CategoryDb.GetLinks(vaultId);
    }

    /// <summary>
    /// Links have no direction. The instance may be on either side, and the other side is returned.
    /// Example: links (X,Y), (Z,X) and (Y,X) for X give Y, Z, because Distinct drops the repeated
    /// Y. Ids with no matching instance, including instances without an identifier, are dropped.
    /// </summary>
    public async Task<List<CategoryInstance>> GetLinkedInstances(CategoryInstance instance)
    {
        string vaultId = await GetVaultId();
        var links = await CategoryDb.GetLinks(vaultId);
        var allInstances = await CategoryDb.GetInstances(vaultId);
        var instancesById = allInstances.Where(candidate => candidate.Identifier != null)
            .ToDictionary(candidate => candidate.Identifier!);
        return links
            .Where(link => link.InstanceAId == instance.Identifier || link.InstanceBId == instance.Identifier)
            .Select(link => link.InstanceAId == instance.Identifier ? link.InstanceBId : link.InstanceAId)
            .Distinct()
            .Select(id => instancesById.GetValueOrDefault(id))
            .Where(linked => linked is not null)
            .Select(linked => linked!)
            .ToList();
    }

    /// <summary>
    /// Unlike CountAssignedMeasurements, this also counts measurements reached through linked
    /// instances and through bundle defaults.
    /// </summary>
    public async Task<int> CountMeasurementsForInstance(CategoryInstance instance)
    {
        string vaultId = await GetVaultId();
        var (matches, defaults) = await BuildInstanceMatches(vaultId, instance);
        return await MeasurementsDb.CountCompactMeasurementsForCategory(vaultId, matches, defaults);
    }

    public async Task<IReadOnlyCollection<string>> GetBundleIdsForInstance(CategoryInstance instance)
    {
        string vaultId = await GetVaultId();
        var (matches, defaults) = await BuildInstanceMatches(vaultId, instance);
        return await MeasurementsDb.GetBundleIdsForCategory(vaultId, matches, defaults);
    }

    /// <summary>
    /// Skip and limit are passed to the store, and the streamed results are collected into a list.
    /// </summary>
    public async Task<List<CompactMeasurement>> GetMeasurementsForInstance(CategoryInstance instance,
        int skip, int limit, CancellationToken cancellationToken = default)
    {
        string vaultId = await GetVaultId();
        var (matches, defaults) = await BuildInstanceMatches(vaultId, instance);
        var measurements = new List<CompactMeasurement>();
        await foreach (var measurement in MeasurementsDb.FindCompactMeasurementsForCategory(vaultId, matches,
                           defaults, skip, limit, cancellationToken))
            measurements.Add(measurement);
        return measurements;
    }

    /// <summary>
    /// The targets are the instance plus its directly linked instances; links of linked instances
    /// are not followed. Example: X in category C linked to Y in category D, and bundle B with
    /// default D→Y, gives the matches (IdFieldKey(C), X) and (IdFieldKey(D), Y) and the default (B,
    /// IdFieldKey(D)).
    /// </summary>
    private async Task<(IReadOnlyCollection<CompactFieldMatch>, IReadOnlyCollection<BundleDefaultMatch>)>
        BuildInstanceMatches(string vaultId, CategoryInstance instance)
    {
        var targets = new List<CategoryInstance> { instance };
        targets.AddRange(await GetLinkedInstances(instance));
        var matches = targets.Where(target => target.Identifier != null)
            .Select(target => new CompactFieldMatch(
                CategoryFields.IdFieldKey(target.CategoryId), target.Identifier!))
            .ToList();
        var targetIds = targets.Select(target => target.Identifier).ToHashSet();
        var defaults = new List<BundleDefaultMatch>();
        // Bundles without an identifier are skipped, because a default match needs the bundle id.
        foreach (var bundle in await MeasurementsDb.GetMeasurementBundles(vaultId))
        {
            if (bundle.Identifier is null)
                continue;
            defaults.AddRange(bundle.CategoryDefaults
                .Where(stored => targetIds.Contains(stored.InstanceId))
                .Select(stored => new BundleDefaultMatch(bundle.Identifier, CategoryFields.IdFieldKey(stored.CategoryId))));
        }
        return (matches, defaults);
    }

    /// <summary>
    /// Both ids are passed to the store unchanged, and the new link is returned.
    /// </summary>
    public async Task<CategoryLink> AddLink(string instanceAId, string instanceBId)
    {
        string vaultId = await GetVaultId();
        var created = await CategoryDb.AddLink(vaultId, instanceAId, instanceBId);
        OnCategoriesChanged?.Invoke();
        return created;
    }

    public async Task RemoveLink(string linkId)
    {
        string vaultId = await GetVaultId();
        await CategoryDb.RemoveLink(vaultId, linkId);
        OnCategoriesChanged?.Invoke();
    }

    // ---------------------------------------------------------------- assignments

    public async Task AssignToMeasurements(MeasurementBundle bundle,
        IReadOnlyCollection<string> measurementIds, string categoryId, string? instanceId)
    {
        // A null instanceId is passed on as a null id and name. The bundle meta metric is added
        // only when an instance is given.
        string vaultId = await GetVaultId();
        var category = await CategoryDb.GetCategory(vaultId, categoryId)
            ?? throw new InvalidOperationException($"Unknown category {categoryId}.");
        string metaFieldKey = CategoryFields.MetaFieldKey(category);
        CategoryInstance? instance = null;
        if (instanceId != null)
        {
            instance = await CategoryDb.GetInstance(vaultId, instanceId)
                ?? throw new InvalidOperationException($"Unknown category instance {instanceId}.");
            // Here the bundle is saved right away if the metric was missing, because the
            // assignment write below does not save the bundle.
            await EnsureBundleMetaMetric(vaultId, bundle, category);
        }
        var person = _provenance?.Current;
        if (person is not null)
            await EnsureModifiedMetrics(vaultId, bundle);
        // Both the instance id and its name are passed, along with the provenance person, which
        // may be null.
        await MeasurementsDb.SetCategoryAssignment(vaultId, measurementIds, categoryId, metaFieldKey,
            instance?.Identifier, instance?.Name, person);
        OnAssignmentsChanged?.Invoke(bundle.Identifier);
    }

    /// <summary>
    /// Each bundle keeps at most one default per category. Any existing one is removed first, so a
    /// null instanceId only removes it. The instance id is not looked up.
    /// </summary>
    public async Task SetBundleDefault(MeasurementBundle bundle, string categoryId, string? instanceId)
    {
        string vaultId = await GetVaultId();
        var category = await CategoryDb.GetCategory(vaultId, categoryId)
            ?? throw new InvalidOperationException($"Unknown category {categoryId}.");
        bundle.CategoryDefaults.RemoveAll(stored => stored.CategoryId == categoryId);
        if (instanceId != null)
        {
            bundle.CategoryDefaults.Add(new StoredCategoryDefault
            {
                CategoryId = categoryId,
                InstanceId = instanceId
            });
            // updateBundle is false because the bundle is saved once below, with both the default
            // and the metric changes.
            await EnsureBundleMetaMetric(vaultId, bundle, category, updateBundle: false);
        }
        await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
        OnAssignmentsChanged?.Invoke(bundle.Identifier);
    }

    /// <summary>
    /// Adds whichever of the two provenance metrics the bundle lacks, and saves the bundle only if
    /// something was added.
    /// </summary>
    private async Task EnsureModifiedMetrics(string vaultId, MeasurementBundle bundle)
    {
        var missing = new[] { "Meta_ModifiedBy", "Meta_ModifiedAt" }
            .Where(field => bundle.Meta.All(metric => metric.MetricId != field))
            .ToList();
        if (missing.Count == 0)
            return;
        bundle.Meta.AddRange(missing.Select(ProvenanceFields.Metric));
        await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
    }

    /// <summary>
    /// The metric has the kind "meta" and the type string, and is labelled in en-US: with the
    /// metric id for system categories, and with the category name otherwise. Nothing is done if
    /// the bundle already has it.
    /// </summary>
    private async Task EnsureBundleMetaMetric(string vaultId, MeasurementBundle bundle,
        CategoryDefinition category, bool updateBundle = true)
    {
        string metricId = CategoryFields.MetaFieldKey(category);
        if (bundle.Meta.Any(metric => metric.MetricId == metricId))
            return;
        bundle.Meta.Add(new Metric(metricId, "meta",
            new Dictionary<string, string> { ["en-US"] = category.IsSystem ? metricId : category.Name },
            DataTypes.String));
        if (updateBundle)
            await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
    }

    /// <summary>
    /// The Names dictionary is replaced with an en-US entry only, so labels in any other language
    /// are dropped. The entry is replaced with a copy made by a with-expression.
    /// </summary>
    private async Task RenameCategoryMetricInBundles(string vaultId, CategoryDefinition category)
    {
        string metricId = CategoryFields.MetaFieldKey(category);
        foreach (var bundle in await MeasurementsDb.GetMeasurementBundles(vaultId))
        {
            int index = bundle.Meta.FindIndex(metric => metric.MetricId == metricId);
            if (index < 0)
                continue;
            bundle.Meta[index] = bundle.Meta[index] with
            {
                Names = new Dictionary<string, string> { ["en-US"] = category.Name }
            };
            await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
        }
    }

    /// <summary>
    /// Each bundle is saved only if a meta metric or a default was actually removed from it.
    /// </summary>
    private async Task RemoveCategoryFromBundles(string vaultId, string categoryId, string metaFieldKey)
    {
        foreach (var bundle in await MeasurementsDb.GetMeasurementBundles(vaultId))
        {
            int removedMeta = bundle.Meta.RemoveAll(metric => metric.MetricId == metaFieldKey);
            int removedDefaults = bundle.CategoryDefaults.RemoveAll(stored => stored.CategoryId == categoryId);
            if (removedMeta > 0 || removedDefaults > 0)
                await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
        }
    }

    /// <summary>
    /// Only defaults that point to the instance are removed, and only changed bundles are saved.
    /// </summary>
    private async Task RemoveInstanceFromBundleDefaults(string vaultId, string instanceId)
    {
        foreach (var bundle in await MeasurementsDb.GetMeasurementBundles(vaultId))
        {
            if (bundle.CategoryDefaults.RemoveAll(stored => stored.InstanceId == instanceId) > 0)
                await MeasurementsDb.UpdateMeasurementBundle(vaultId, bundle);
        }
    }
}
