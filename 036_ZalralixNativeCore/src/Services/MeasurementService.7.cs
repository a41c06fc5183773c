using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;


namespace Zalralix.NativeCore.Services;

/// <summary>
/// Service for measurement and component storage and retrieval.
/// </summary>
/// <remarks>
/// This class provides measurement and component storage and retrieval functionality for the Zalralix application.
/// It acts as an intermediary between client applications and the <see cref="IDataVaultDatabase"/> to produce actions on them.
/// </remarks>
public partial class MeasurementService : IMeasurementService
{
    /// <summary>
    /// Working state for a single import; nothing here persists beyond it.
    /// </summary>
    private sealed class CategoryImportContext
    {
        public Dictionary<string, CategoryDefinition> Categories { get; } = new();
        /// <summary>
        /// Keyed by category id plus name, so equal names under different categories stay separate
        /// entries.
        /// </summary>
        public Dictionary<(string CategoryId, string Name), CategoryInstance> InstancesByName { get; } = new();
        public Dictionary<string, CategoryInstance> InstancesById { get; } = new();
        public Dictionary<string, List<CategoryInstance>> AutoAssigned { get; } = new();

        /// <summary>Cached desktop category storage; lookups are treated as no-ops when unavailable.</summary>
        public bool IsAvailable { get; init; }

        /// <summary>
        /// Records an instance created for import; a name shared by several sweep positions keeps a single
        /// representative for the post-import count refresh.
        /// </summary>
        public void RecordAutoAssigned(string categoryId, CategoryInstance instance)
        {
            // The first record for a category creates its list, so AutoAssigned only holds
            // categories with at least one instance.
            if (!AutoAssigned.TryGetValue(categoryId, out List<CategoryInstance>? instances))
            {
                instances = [];
                AutoAssigned[categoryId] = instances;
            }

            // Dedup is by Identifier, not by reference or name, so recording the same instance
            // again, or another object with an equal Identifier, is ignored. The check scans the
            // list, making each call linear in that category's recorded count.
            if (instances.All(existing => existing.Identifier != instance.Identifier))
            {
                instances.Add(instance);
            }
        }
    }
}
