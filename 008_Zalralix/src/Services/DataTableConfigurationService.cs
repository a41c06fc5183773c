using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

public class DataTableConfiguration
{
    public List<string> ColumnOrder { get; set; } = new();
    public List<string> PinnedColumnIds { get; set; } = new();
	public List<string> PinnedMeasurementIds { get; set; } = new();
	public string? SortColumnId { get; set; }
    /// <summary>
    /// New configurations sort ascending and hide empty columns until the user changes them.
    /// </summary>
    public bool SortAscending { get; set; } = true;
    public bool HideEmptyColumns { get; set; } = true;
    public bool Transposed { get; set; }
    public List<ColumnFilterConfig> ColumnFilters { get; set; } = new();
}

public class ColumnFilterConfig
{
    /// <summary>
    /// Column key the filter is applied on.
    /// </summary>
    public string FieldKey { get; set; } = "";

    /// <summary>
    /// Compact-field value type of the filtered column. Mirrors <see cref="CompactFieldValueType"/>.
    /// </summary>
    public CompactFieldValueType ValueType { get; set; }

    /// <summary>User-toggled "include empties" checkbox state preserved across reloads.</summary>
    public bool IncludeBlanks { get; set; }

    /// <summary>Selected values from the value-list half of the panel.</summary>
    public List<string> SelectedValues { get; set; } = new();

    /// <summary>Active match-condition entries from the filter panel.</summary>
    public List<ColumnFilterConditionConfig> Conditions { get; set; } = new();

    /// <summary>True when the value list contributed to the active filter (it has selections).</summary>
    public bool ValueListActive { get; set; }

    /// <summary>
    /// Whether the match-condition rows combine with OR (rather than AND) when multiple are
    /// active.
    /// </summary>
    public bool ConditionsUseOr { get; set; }
}

public class ColumnFilterConditionConfig
{
    /// <summary>Match-condition operator.</summary>
    public FieldFilterOperator Operator { get; set; }

    /// <summary>Persisted operand text.</summary>
    public string Value { get; set; } = "";

	/// <summary>Second operand text, for operators that take two values.</summary>
	public string? SecondValue { get; set; }
}

public interface ITableConfigurationService
{
    Task<DataTableConfiguration> GetConfiguration(string bundleId);
    Task SaveConfiguration(string bundleId, DataTableConfiguration configuration);
    Task<List<string>> GetHiddenColumnIds();
    Task SaveHiddenColumnIds(List<string> hiddenColumnIds);

    /// <summary>The analysis extensions switched off for the whole database.</summary>
    Task<List<string>> GetDisabledExtensionIds();
    Task SaveDisabledExtensionIds(List<string> extensionIds);

    /// <summary>The database's default configuration (JSON) per analysis extension.</summary>
    Task<Dictionary<string, string>> GetExtensionDefaults();
    Task SaveExtensionDefaults(Dictionary<string, string> defaults);
    
    /// <summary>
    /// Clears any in-memory configuration state. Called when switching to a different database.
    /// </summary>
    void Reset()
    {
    }
}

/// <summary>
/// Keeps state only for the process lifetime and does not override Reset, so switching databases
/// keeps prior configurations.
/// </summary>
public class InMemoryTableConfigurationService : ITableConfigurationService
{
    private readonly Dictionary<string, DataTableConfiguration> _configurations = new();
    private List<string> _hiddenColumnIds = new();
    private List<string> _disabledExtensionIds = new();
    private Dictionary<string, string> _extensionDefaults = new();
    
    public Task<DataTableConfiguration> GetConfiguration(string bundleId)
    {
        // Returns null for a bundle never saved, despite the non-nullable signature; callers must
        // handle null and create their own defaults.
        return Task.FromResult(_configurations.GetValueOrDefault(bundleId)!);
    }
    
    public Task SaveConfiguration(string bundleId, DataTableConfiguration configuration)
    {
        // Stores the caller's instance by reference, so later edits to it show up in the next Get
        // without another save.
        _configurations[bundleId] = configuration;
        return Task.CompletedTask;
    }
    
    public Task<List<string>> GetHiddenColumnIds()
    {
        // Hands out a copy so callers cannot change the stored list in place.
        return Task.FromResult(_hiddenColumnIds.ToList());
    }
    
    public Task SaveHiddenColumnIds(List<string> hiddenColumnIds)
    {
        // Copies the input so later changes to the caller's list do not alter the saved state.
        _hiddenColumnIds = hiddenColumnIds.ToList();
        return Task.CompletedTask;
    }

    public Task<List<string>> GetDisabledExtensionIds() => Task.FromResult(_disabledExtensionIds.ToList());

    public Task SaveDisabledExtensionIds(List<string> extensionIds)
    {
        _disabledExtensionIds = extensionIds.ToList();
        return Task.CompletedTask;
    }

    public Task<Dictionary<string, string>> GetExtensionDefaults() => Task.FromResult(new Dictionary<string, string>(_extensionDefaults));

    public Task SaveExtensionDefaults(Dictionary<string, string> defaults)
    {
        _extensionDefaults = new Dictionary<string, string>(defaults);
        return Task.CompletedTask;
    }
}
