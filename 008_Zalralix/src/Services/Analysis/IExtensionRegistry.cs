using System.Collections.Concurrent;
using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;


namespace Zalralix.Services.Analysis;

/// <summary>
/// An extension the registry has loaded, with its configuration.
/// </summary>
public sealed record ActiveExtension(IAnalysisExtension Extension, ExtensionConfiguration Configuration);

/// <summary>
/// Targets map a metric id to its reference value.
/// </summary>
public sealed record TableReference(string Name, string MeasurementId, IReadOnlyDictionary<string, double> Targets);

public sealed record ExtensionProblem(string ExtensionId, string Message);

public interface IExtensionRegistry
{
	IReadOnlyList<IAnalysisExtension> Extensions { get; }

	IReadOnlyList<ExtensionProblem> Problems { get; }

	/// <summary>
	/// Raised with the extension id and the bundle id, in that order.
	/// </summary>
	event Action<string, string> OnActivationChanged;


	IAnalysisExtension Find( string extensionId);


	/// <summary>
	/// Used to keep extension-produced metrics apart from measured ones when a bundle is converted
	/// for analysis.
	/// </summary>
	bool IsExtensionMetricId( string metricId);


	MeasurementBundle StripExtensionMetrics( MeasurementBundle bundle);


	/// <summary>
	/// Availability and enablement are separate: the table and suggestions require both.
	/// </summary>
	Task< bool> IsAvailable( string extensionId);


	Task< bool> IsEnabled( string extensionId);


	Task SetEnabled( string extensionId, bool enabled);


	/// <summary>
	/// Whether the extension is switched on for the measurement.
	/// </summary>
	bool IsActiveInBundle( MeasurementBundle bundle, string extensionId);


	/// <summary>
	/// The stored setting regardless of whether it resolves to the extension's default; read <see cref="IsActiveInBundle"/> for the effective value.
	/// </summary>
	bool IsSwitchedInBundle( MeasurementBundle bundle, string extensionId);


	/// <summary>
	/// Stores whether the extension is switched on for the measurement; <see cref="IExtensionTableService"/> persists the bundle.
	/// </summary>
	bool SetActiveInBundle( MeasurementBundle bundle, string extensionId, bool active);
	
	
	/// <summary>
	/// Raises OnActivationChanged; callers invoke it after persisting the bundle.
	/// </summary>
	void NotifyActivationChanged(string extensionId, string bundleId);


	/// <summary>
	/// The measurement's configuration, falling back to the database default and finally the extension's own declaration.
	/// </summary>
	ExtensionConfiguration GetConfiguration( MeasurementBundle bundle, string extensionId);


	/// <summary>
	/// Stores the configuration for the measurement; <see cref="IExtensionTableService"/> persists the bundle.
	/// </summary>
	bool SetConfigurationInBundle( MeasurementBundle bundle, string extensionId, string json);


	/// <summary>
	/// Asynchronous because enablement and the database default may need lookups.
	/// </summary>
	Task< IReadOnlyList<ActiveExtension>> GetActiveExtensions(MeasurementBundle bundle);

	
	/// <summary>
	/// The database-wide default: the fallback for a measurement that has no configuration of its own.
	/// </summary>
	Task<ExtensionConfiguration> GetDatabaseDefault( string extensionId)
	{
		// Without an override, the default comes from the extension's own declaration; an unknown
		// id yields a configuration built from null.
		return Task.FromResult( new ExtensionConfiguration( Find( extensionId)?.DefaultConfiguration));
	}


	/// <summary>
	/// Stores the database-wide default configuration.
	/// </summary>
	Task SetDatabaseDefault( string extensionId, string json)
	{
		// Without an override, the default is not stored anywhere, so GetDatabaseDefault keeps
		// returning the declared default.
		return Task.CompletedTask;
	}
}
