/*
 * Satisfies ICategoryService with inert members: queries return empty collections or zero,
 * mutations return completed tasks without effect, and create-style methods build objects from
 * their arguments that nothing retains, so later reads never reflect earlier writes.
 */
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// No-op implementation for when measurement features are unavailable.
/// </summary>
public class NoOpCategoryService : ICategoryService
{
    /// <summary>
    /// The empty accessors drop every handler and no delegate field exists, so subscribers are
    /// never called and unsubscribing does nothing.
    /// </summary>
    public event Action? OnCategoriesChanged { add { } remove { } }
    public event Action<string>? OnAssignmentsChanged { add { } remove { } }

    public Task<List<CategoryDefinition>> GetCategories() =>
        Task.FromResult(new List<CategoryDefinition>());

    /// <summary>
    /// The new definition is built only from the arguments and not kept, so a following
    /// GetCategories still returns an empty list.
    /// </summary>
    public Task<CategoryDefinition> CreateCategory(
        string name, string icon, string color,
        CategoryKind kind = CategoryKind.Standard, bool isNumeric = false) =>
        Task.FromResult(new CategoryDefinition { Name = name, Icon = icon, Color = color, Kind = kind, IsNumeric = isNumeric });

    public Task UpdateCategory(CategoryDefinition category) => Task.CompletedTask;
    public Task DeleteCategory(CategoryDefinition category) => Task.CompletedTask;

    public Task<List<CategoryInstance>> GetInstances(string? categoryId = null) =>
        Task.FromResult(new List<CategoryInstance>());

    /// <summary>
    /// Always creates, since no instances exist; asking twice with the same name yields two
    /// unrelated objects.
    /// </summary>
    public Task<CategoryInstance> GetOrCreateInstanceByName(string categoryId, string name) =>
        Task.FromResult(new CategoryInstance { CategoryId = categoryId, Name = name });

    public Task UpdateInstance(CategoryInstance instance) => Task.CompletedTask;
    public Task SetArchived(CategoryInstance instance, bool archived) => Task.CompletedTask;
    public Task<int> CountAssignedMeasurements(CategoryInstance instance) => Task.FromResult(0);
    public Task DeleteInstance(CategoryInstance instance) => Task.CompletedTask;

    public Task<List<CategoryLink>> GetLinks() =>
        Task.FromResult(new List<CategoryLink>());

    /// <summary>
    /// The link is not recorded, so GetLinks and GetLinkedInstances stay empty afterwards.
    /// </summary>
    public Task<CategoryLink> AddLink(string instanceAId, string instanceBId) =>
        Task.FromResult(new CategoryLink { InstanceAId = instanceAId, InstanceBId = instanceBId });

    public Task RemoveLink(string linkId) => Task.CompletedTask;

    public Task<List<CategoryInstance>> GetLinkedInstances(CategoryInstance instance) =>
        Task.FromResult(new List<CategoryInstance>());

    public Task<int> CountMeasurementsForInstance(CategoryInstance instance) => Task.FromResult(0);

    public Task<List<CompactMeasurement>> GetMeasurementsForInstance(
        CategoryInstance instance, int skip, int limit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<CompactMeasurement>());

    /// <summary>
    /// The explicit type argument makes Task.FromResult produce the interface type instead of a
    /// string array task, and Array.Empty avoids allocating a list.
    /// </summary>
    public Task<IReadOnlyCollection<string>> GetBundleIdsForInstance(CategoryInstance instance) =>
        Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());

    public Task AssignToMeasurements(MeasurementBundle bundle,
        IReadOnlyCollection<string> measurementIds,
        string categoryId, string? instanceId) => Task.CompletedTask;

    public Task SetBundleDefault(MeasurementBundle bundle,
        string categoryId, string? instanceId) => Task.CompletedTask;
}
