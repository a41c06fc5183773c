/*
 * Sets chosen field values on some or all measurements of one table. CheckAsync refuses the call
 * before anything is written, in this order: the table is not writable, a field cannot be
 * resolved, nothing is requested, or there are no measurements to change. RunAsync then resolves
 * the same fields again and writes the comments first, then each category in request order. Both
 * methods share the resolution logic in Fields.
 */
using Jalsavo.DataVault.Entities.Business.Categories;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents.Tables;

/// <summary>
/// Checks and runs <see cref="SetMeasurementFields"/>: the named fields of the
/// table's measurements - each one's common values, stored on the rows and on the
/// table's field catalogue exactly as in the table editor. Ids that are not the
/// table's are dropped, so a stale list cannot paint another table; what is left
/// matters: a table with no measurements has nothing to change and the call says so.
/// </summary>
public sealed class SetMeasurementFieldsHandler(IMeasurementService measurements, ICategoryService categories)
    : IntentHandler<SetMeasurementFields>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        SetMeasurementFields intent,
        IntentContext context)
    {
        var (bundle, writable) = await TableWrites.Writable(measurements, intent.BundleId);
        if (writable is not null)
        {
            return [writable];
        }

        // Field resolution is checked before the measurement ids, so an unknown category is
        // reported even when the id list is also wrong.
        var (fields, resolution) = await Fields(intent);
        if (resolution is not null)
        {
            return [resolution];
        }

        // Comments set to "" is not null, so clearing the comments alone counts as a request.
        if (fields.Count == 0 && intent.Comments is null)
        {
            return [Prerequisite.Unmet("fields", "Pass at least one field to set: project, batch, customer, comments or categories.")];
        }

        // An explicit empty list is refused here. Only a missing list means the whole table.
        if (intent.MeasurementIds is { Count: 0 })
        {
            return [Prerequisite.Unmet("measurements", "measurementIds is empty: nothing to change. Leave it out to change every measurement of the table.")];
        }

        if (intent.MeasurementIds is { Count: > 0 })
        {
            return await TableChecks.Measurements(measurements, intent.BundleId, intent.MeasurementIds);
        }

        // Writable returns no refusal only when it also returns the table, so bundle cannot be
        // null here.
        return await measurements.GetMeasurementCount(bundle!, context.CancellationToken) == 0
            ? [Prerequisite.Unmet("measurements", $"The table '{bundle!.Name}' has no measurements.")]
            : [Prerequisite.Met("measurements")];
    }

    protected override async Task RunAsync(SetMeasurementFields intent, IntentContext context)
    {
        var bundle = await measurements.GetMeasurementBundle(intent.BundleId);
        // Listed ids are de-duplicated with ordinal comparison, so ["a", "a", "b"] changes two
        // measurements and reports a measurementCount of 2.
        var ids = intent.MeasurementIds is { Count: > 0 } listedIds
            ? listedIds.Distinct(StringComparer.Ordinal).ToList()
            : await measurements.GetMeasurementIds(bundle!, context.CancellationToken);
        // The resolution result is ignored because CheckAsync has already refused any request that
        // does not resolve.
        var (fields, _) = await Fields(intent);
        var changed = new List<string>();

        if (intent.Comments is { } text)
        {
            context.Step($"comment of {ids.Count} measurement(s)");
            // An empty comment is stored as null, which clears the comment.
            await measurements.SetMeasurementText(intent.BundleId, ids, "Meta_Comments", text.Length == 0 ? null : text);
            changed.Add("Meta_Comments");
        }

        foreach (var (category, value) in fields)
        {
            context.Step($"{category.Identifier} of {ids.Count} measurement(s): '{value}'");
            // An empty value clears the category on the rows with a null instance. Any other value
            // is looked up or created by name, so batch "B7" assigns the instance named B7.
            var instanceId = value.Length == 0
                ? null
                : (await categories.GetOrCreateInstanceByName(category.Identifier, value)).Identifier;
            await categories.AssignToMeasurements(bundle!, ids, category.Identifier, instanceId);
            changed.Add(CategoryFields.MetaFieldKey(category));
        }

        context.Output["bundleId"] = intent.BundleId;
        context.Output["measurementCount"] = ids.Count;
        context.Output["fields"] = changed;
    }

    /// <summary>
    /// The fields the intent sets, resolved to the table's catalogue - project,
    /// batch and customer off their own fields, the rest by category id or name - or
    /// why the call cannot be made: an unknown category, a value the category does
    /// not take, a value outside a fixed set of values, or a category given twice.
    /// </summary>
    private async Task<(List<(CategoryDefinition Category, string Value)> Resolved, Prerequisite? Resolution)> Fields(
        SetMeasurementFields intent)
    {
        // The fixed fields come first in the order project, batch, customer. A null field is
        // skipped, but a value of "" is kept so that it clears the field. Values are trimmed, so "
        // " also clears.
        var requested = new List<(string Key, string Value)>();
        foreach (var (key, value) in new (string Key, string? Value)[]
                 {
                     ("project", intent.Project),
                     ("batch", intent.Batch),
                     ("customer", intent.Customer),
                 })
        {
            if (value is not null)
            {
                requested.Add((key, value.Trim()));
            }
        }

        // A null value in the Categories dictionary is treated as "" and clears the field.
        requested.AddRange((intent.Categories ?? new Dictionary<string, string>())
            .Select(pair => (Key: pair.Key.Trim(), Value: (pair.Value ?? "").Trim())));

        // Returns no fields and no refusal. A request that only sets comments is still accepted by
        // CheckAsync.
        if (requested.Count == 0)
        {
            return ([], null);
        }

        var available = await categories.GetCategories();
        var instances = await categories.GetInstances();
        var resolved = new List<(CategoryDefinition Category, string Value)>();
        foreach (var (key, value) in requested)
        {
            // A match on the identifier wins over a match on the name. For system categories, the
            // key from SystemNameKey is accepted as well. All comparisons ignore case.
            var category = available.FirstOrDefault(candidate => string.Equals(candidate.Identifier, key, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(candidate => string.Equals(candidate.Name, key, StringComparison.OrdinalIgnoreCase)
                    || candidate.IsSystem && string.Equals(Zalralix.Pages.CategoryManager.SystemNameKey(candidate.Identifier), key, StringComparison.OrdinalIgnoreCase));
            if (category is null)
            {
                return ([], Prerequisite.Unmet("category",
                    available.Count == 0
                        ? "Categories are not available here."
                        : $"There is no category '{key}'. Categories: {string.Join(", ", available.Select(candidate => candidate.Name))}."));
            }

            // Each value check is skipped for empty values, so clearing is allowed for any
            // category that resolves.
            if (value.Length > 0 && !CategoryRules.IsValidInstanceName(category, value))
            {
                return ([], Prerequisite.Unmet("category", $"'{category.Name}' takes numbers only (e.g. 1.5), not '{value}'."));
            }

            // A category that does not allow new instances only accepts an existing instance name.
            // The match is case-insensitive and ignores surrounding spaces on the stored name.
            if (value.Length > 0 && !CategoryRules.AllowsCreatingInstances(category)
                && !instances.Any(instance => instance.CategoryId == category.Identifier
                    && string.Equals(instance.Name.Trim(), value, StringComparison.OrdinalIgnoreCase)))
            {
                return ([], Prerequisite.Unmet("category",
                    $"'{category.Name}' has a fixed set of values: {string.Join(", ", instances.Where(instance => instance.CategoryId == category.Identifier).Select(instance => instance.Name))}."));
            }

            // Duplicates are detected after resolution. A fixed field and a Categories entry that
            // resolve to the same category are therefore refused. The first refusal ends the loop.
            if (resolved.Any(field => field.Category.Identifier == category.Identifier))
            {
                return ([], Prerequisite.Unmet("category", $"'{category.Name}' is given twice."));
            }

            resolved.Add((category, value));
        }

        return (resolved, null);
    }
}
