using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Manages user defined categories (measurement labels) and their instances. Backed by the Vault
/// <c>ref:set</c>, so categories sync with the account and migrate from MetrView 2 along with everything else
/// there. Methods are async -- the Vault does not guarantee synchronous access.
/// </summary>
public interface ICategoryService
{
    /// <summary>Fired when categories are added, changed or removed.</summary>
    event Action OnCategoriesChanged;

    /// <summary>
    /// Fired when the assignments belonging to one bundle changed, with that bundle's ID (covers assigning
    /// and clearing labels, linking instances and bundle default changes).
    /// </summary>
    event Action<string> OnAssignmentsChanged;

    /// <summary>All categories.</summary>
    Task<List<CategoryDefinition>> GetCategories();

    /// <summary>
    /// Creates a category. Returns the existing one on a near duplicate name (e.g. differing only in
    /// capitalization), so two categories never quarrel over one column header.
    /// </summary>
    Task<CategoryDefinition> CreateCategory(string name, string icon, string color, CategoryKind kind = CategoryKind.Standard,
        bool isNumeric = false);

    /// <summary>Updates a category's name, icon or color.</summary>
    Task UpdateCategory(CategoryDefinition category);

    /// <summary>Removes a category, its instances, links and assignments.</summary>
    Task DeleteCategory(CategoryDefinition category);

    /// <summary>All instances, optionally filtered to one category.</summary>
    Task<List<CategoryInstance>> GetInstances(string categoryId = null);

    /// <summary>
    /// Returns the instance with this name in that category, creating it when needed. Matching is exact on
    /// non-whitespace content, never on capitalization or leading/trailing spaces. This is the mapping for
    /// milestone 5's parameter based YAML categories.
    /// </summary>
    Task<CategoryInstance> GetOrCreateInstanceByName(string categoryId, string name);

    /// <summary>Updates an instance.</summary>
    Task UpdateInstance(CategoryInstance instance);

    /// <summary>Archives or un-archives an instance.</summary>
    Task SetArchived(CategoryInstance instance, bool archived);

    /// <summary>
    /// Cross-file: how many measurements, in any bundle, claim this instance. The delete confirmation quotes
    /// this so the user sees the reach of removing the label.
    /// </summary>
    Task<int> CountAssignedMeasurements(CategoryInstance instance);

    /// <summary>
    /// Deletes an instance and every assignment to it, in one atomic Vault call -- no partial cleanup, a
    /// concurrent writer can't slip a new assignment in between (MV2's DataTable header context menu job).
    /// </summary>
    Task DeleteInstance(CategoryInstance instance);

    /// <summary>All links.</summary>
    Task<List<CategoryLink>> GetLinks();

    /// <summary>
    /// Links two instances reciprocally, so a measurement set assigned to either belongs to the combination.
    /// Idempotent: an existing link between the same two instances is returned instead.
    /// </summary>
    Task<CategoryLink> AddLink(string instanceAId, string instanceBId);

    /// <summary>Removes a link.</summary>
    Task RemoveLink(string linkId);

    /// <summary>The instances an instance is linked to (the other end of each link).</summary>
    Task<List<CategoryInstance>> GetLinkedInstances(CategoryInstance instance);

    /// <summary>
    /// Cross-file: how many measurements this instance is reached for, assigned or through a link. 0 therefore
    /// means deleting the instance loses nothing, not that nothing references it.
    /// </summary>
    Task<int> CountMeasurementsForInstance(CategoryInstance instance);

    /// <summary>
    /// Cross-file: the measurements this instance is reached for, paged like every other list (page size from
    /// the user preferences, never unlimited). Assigned first, linked after, and only linked ones are flagged
    /// <see cref="CompactMeasurement.IsLinked"/>.
    /// </summary>
    Task<List<CompactMeasurement>> GetMeasurementsForInstance(CategoryInstance instance, int skip, int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bundles a cross-bundle measurement query would come back with, in bundle file order: the home bundle
    /// first, then each bundle that owns one of the instance's measurements plus, folded in after their own
    /// bundle and in instance link order, each bundle one a linked instance survives in. The IDs the
    /// instance-detail bundle chips point at.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetBundleIdsForInstance(CategoryInstance instance);

    /// <summary>
    /// Assigns measurements (or with <paramref name="categoryId"/> null clears whatever assignment exists in
    /// that category). <paramref name="bundle"/> is the caller's already loaded active bundle and is saved
    /// directly when the set is its own home bundle's -- one bundle load instead of up to ten, and that
    /// action's writing bundle is identical to the one the caller reloads afterwards. Any other set
    /// re-resolves its owning bundle.
    /// </summary>
    Task AssignToMeasurements(MeasurementBundle bundle, IReadOnlyCollection<string> measurementIds, string categoryId, string instanceId);

    /// <summary>Sets (or, with <paramref name="instanceId"/> null, clears) the bundle-wide default in that category.</summary>
    Task SetBundleDefault(MeasurementBundle bundle, string categoryId, string instanceId);
}
