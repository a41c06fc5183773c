/*
 * Moves the legacy Project, Batch and Customer strings on measurement meta into category instances
 * and assignments, then stamps category ids onto rows that hold a category name without an id.
 * Migrate runs the two steps in order, each guarded by its own per-vault applied flag, and marks a
 * step done only when it completes; a failure is logged and that step runs again on the next call.
 * Each step loads a cache of existing instances keyed by category id and trimmed, lower-cased
 * name, so a name is reused rather than created twice. The legacy step also records, per bundle,
 * the meta field keys it wrote and afterwards adds any key the bundle's metric list lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;
using Schema;

namespace Zalralix.NativeCore.Services
{
    /// <summary>
    /// Migrates the pre-161 legacy string fields (meta.Project / meta.Batch / meta.Customer) to the
    /// category model (instance ids, assignments and system-category meta fields) once per vault.
    /// </summary>
    public class CategoryMigrationService
    {
        /// <summary>
        /// These ids are what IsMigrationApplied and MarkMigrationApplied check per vault, so a
        /// different value makes that step run again on vaults already marked.
        /// </summary>
        public const string MigrationId = "category-assignments-v1";
        public const string BackfillMigrationId = "category-assignments-v2-backfill";

        /// <summary>
        /// Pairs each system category id with the accessor for its legacy meta string; both steps
        /// walk this table in this order.
        /// </summary>
        private static readonly (string CategoryId, Func<MeasurementMeta, string> Legacy)[] LegacyFields = new[]
        {
            ("project",  (Func<MeasurementMeta, string>)(m => m.Project)),
            ("batch",    (Func<MeasurementMeta, string>)(m => m.Batch)),
            ("customer", (Func<MeasurementMeta, string>)(m => m.Customer))
        };

        /// <summary>
        /// Number of meta rows requested per SearchMeasurementsMeta page in the legacy step.
        /// </summary>
        private const int PageSize = 256;

        private IMeasurementsDbService measurementsDb;
        private ICategoryDbService categoryDb;

        public CategoryMigrationService(IMeasurementsDbService measurementsDb, ICategoryDbService categoryDb)
        {
            this.measurementsDb = measurementsDb;
            this.categoryDb = categoryDb;
        }

        /// <summary>
        /// Runs the legacy string migration (once per vault) and then the compact id field
        /// backfill (once per vault).
        /// </summary>
        public async Task Migrate(string vaultId)
        {
            // The exception is swallowed after logging, so a failed legacy step still lets the
            // backfill below run in the same call.
            if (!await categoryDb.IsMigrationApplied(vaultId, MigrationId))
            {
                try
                {
                    var count = await MigrateLegacyStrings(vaultId);
                    await categoryDb.MarkMigrationApplied(vaultId, MigrationId);
                    RLog.Info($"Category migration completed, migrated {count} measurements");
                }
                catch (Exception exception)
                {
                    RLog.Error(exception, "Category migration failed, it will be retried on the next start");
                }
            }

            if (!await categoryDb.IsMigrationApplied(vaultId, BackfillMigrationId))
            {
                try
                {
                    var count = await BackfillCompactIdFields(vaultId);
                    await categoryDb.MarkMigrationApplied(vaultId, BackfillMigrationId);
                    RLog.Info($"Category backfill completed, stamped {count} rows");
                }
                catch (Exception exception)
                {
                    RLog.Error(exception, "Category backfill failed, it will be retried on the next start");
                }
            }
        }

        /// <summary>
        /// Stamps the category id onto every row that carries a category name but no id,
        /// reusing or creating the instance for that name.
        /// </summary>
        private async Task<int> BackfillCompactIdFields(string vaultId)
        {
            var instanceCache = await LoadInstanceCache(vaultId);
            var backfilled = 0;

            foreach (var field in LegacyFields)
            {
                // The key comes from a system definition carrying only the id, the same form the
                // legacy step uses when it writes assignments.
                var metaFieldKey = CategoryFields.MetaFieldKey(new CategoryDefinition { Identifier = field.CategoryId, IsSystem = true });
                var idFieldKey = CategoryFields.IdFieldKey(field.CategoryId);

                // The name is trimmed only for the instance lookup; the untrimmed name goes to
                // SetCategoryIdForName as the value to match, so " Alpha" and "alpha" both map to
                // one instance.
                foreach (var name in await measurementsDb.GetCategoryNamesWithoutId(vaultId, metaFieldKey, idFieldKey))
                {
                    var instance = await GetOrCreateInstance(vaultId, instanceCache, field.CategoryId, name.Trim());
                    // Returned counts are summed, so the result is a number of rows stamped, not
                    // of names.
                    backfilled += await measurementsDb.SetCategoryIdForName(vaultId, metaFieldKey, idFieldKey, name, instance.Identifier);
                }
            }

            return backfilled;
        }

        private async Task<int> MigrateLegacyStrings(string vaultId)
        {
            var instanceCache = await LoadInstanceCache(vaultId);
            var bundleCategories = new Dictionary<string, HashSet<string>>();
            var migratedMeasurements = 0;
            var skip = 0;

            while (true)
            {
                // Pages are ordered by Identifier and skip advances by the rows actually returned;
                // an empty page ends the loop.
                var metas = (await measurementsDb.SearchMeasurementsMeta(vaultId, m => m.Project != null || m.Batch != null || m.Customer != null, m => m.Identifier, true, skip, PageSize)).ToList();
                if (metas.Count == 0)
                {
                    break;
                }

                skip += metas.Count;

                foreach (var meta in metas)
                {
                    // A meta without a measurement identifier cannot be passed to
                    // SetCategoryAssignment, so it is skipped and not counted.
                    if (string.IsNullOrEmpty(meta.MeasurementIdentifier))
                    {
                        continue;
                    }

                    var anyMigrated = false;

                    foreach (var field in LegacyFields)
                    {
                        // Whitespace-only values trim to empty and are skipped, so a Batch of "  "
                        // creates no instance.
                        var name = field.Legacy(meta)?.Trim();
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        if (meta.CategoryAssignments != null && meta.CategoryAssignments.ContainsKey(field.CategoryId))
                        {
                            // already assigned to a category, leave the legacy value alone
                            continue;
                        }

                        // Lookup is case-insensitive, so "Alpha" and "alpha" on different
                        // measurements share one instance whose Name is the spelling already
                        // stored or the first one seen.
                        var instance = await GetOrCreateInstance(vaultId, instanceCache, field.CategoryId, name);
                        var metaFieldKey = CategoryFields.MetaFieldKey(new CategoryDefinition { Identifier = field.CategoryId, IsSystem = true });

                        // Each returned identifier is treated as a bundle id and collects the meta
                        // field key it now needs in its metric list.
                        var measurementIds = await measurementsDb.SetCategoryAssignment(vaultId, new[] { meta.MeasurementIdentifier }, field.CategoryId, metaFieldKey, instance.Identifier, instance.Name, (ProvenancePerson)null);
                        foreach (var bundleIdentifier in measurementIds)
                        {
                            if (!bundleCategories.TryGetValue(bundleIdentifier, out var keys))
                            {
                                keys = new HashSet<string>();
                                bundleCategories[bundleIdentifier] = keys;
                            }

                            keys.Add(metaFieldKey);
                        }

                        anyMigrated = true;
                    }

                    // A measurement counts once however many of its three fields were migrated, so
                    // the return value counts measurements, not assignments.
                    if (anyMigrated)
                    {
                        migratedMeasurements++;
                    }
                }
            }

            // bundles whose meta.json predates 161 need the system category present in the
            // shared dynamic fields, otherwise CategoryAssignments cannot be deserialized
            await EnsureBundleMetaMetrics(vaultId, bundleCategories);

            return migratedMeasurements;
        }

        private async Task<Dictionary<(string CategoryId, string InstanceName), CategoryInstance>> LoadInstanceCache(string vaultId)
        {
            var cache = new Dictionary<(string CategoryId, string InstanceName), CategoryInstance>();
            foreach (var instance in await categoryDb.GetInstances(vaultId, null))
            {
                // Stored names are trimmed and lower-cased for the key; if two instances normalize
                // to the same key, the one returned later replaces the earlier.
                cache[(instance.CategoryId, instance.Name.Trim().ToLowerInvariant())] = instance;
            }
            return cache;
        }

        private async Task<CategoryInstance> GetOrCreateInstance(string vaultId, Dictionary<(string CategoryId, string InstanceName), CategoryInstance> cache, string categoryId, string name)
        {
            // Callers pass names already trimmed, so only lower-casing is applied here to match
            // the cache's key form.
            var key = (categoryId, name.ToLowerInvariant());
            if (cache.TryGetValue(key, out var instance))
            {
                return instance;
            }

            // The instance returned by the store is cached so later rows with the same name reuse
            // it instead of adding another.
            instance = await categoryDb.AddInstance(vaultId, new CategoryInstance { CategoryId = categoryId, Name = name });
            cache[key] = instance;
            return instance;
        }

        private async Task EnsureBundleMetaMetrics(string vaultId, Dictionary<string, HashSet<string>> bundleCategories)
        {
            foreach (var (bundleIdentifier, metaFieldKeys) in bundleCategories)
            {
                // Bundles that cannot be loaded are skipped without error.
                var bundle = await measurementsDb.GetMeasurementBundle(vaultId, bundleIdentifier);
                if (bundle == null)
                {
                    continue;
                }

                // A key is missing when no metric in the bundle's Meta has that MetricId.
                var missingKeys = metaFieldKeys.Where(key => bundle.Meta.All(metric => metric.MetricId != key)).ToList();
                if (missingKeys.Count == 0)
                {
                    continue;
                }

                foreach (var key in missingKeys)
                {
                    // Each missing key becomes a string-typed metric in the "meta" group whose
                    // en-US label is the key itself.
                    bundle.Meta.Add(new Metric(key, "meta", new Dictionary<string, string> { ["en-US"] = key }, DataTypes.String, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
                }

                // A bundle is written back only when at least one metric was added to it.
                await measurementsDb.UpdateMeasurementBundle(vaultId, bundle);
            }
        }
    }
}
