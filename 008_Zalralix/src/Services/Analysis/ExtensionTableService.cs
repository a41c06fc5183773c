/*
 * Builds the per-measurement table of analysis extensions and saves changes to their activation
 * and configuration. `Describe` walks `registry.Extensions` in order and records each extension's
 * flags, applicability and first missing dependency. When an extension is running, its declared
 * outputs are added to the metric set that later extensions are checked against. Registry order
 * therefore matters: a dependency counts as satisfied only if it appears earlier in the list and
 * is running. The setters change the bundle through the registry, save it, and then raise the
 * registry's notification, while `Suggestions` filters the `Describe` result.
 */
using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;


namespace Zalralix.Services.Analysis;

public class ExtensionTableService : IExtensionTableService
{
	private readonly IMeasurementService measurementService;
	private readonly IExtensionRegistry registry;


	public ExtensionTableService(IMeasurementService measurementService, IExtensionRegistry registry)
	{
		this.measurementService = measurementService;
		this.registry = registry;
	}


	public async Task<IReadOnlyList<ExtensionTableState>> Describe( string bundleId)
	{
		MeasurementBundle bundle = await measurementService.GetMeasurementBundle(bundleId);
		// A missing bundle and an empty registry both yield an empty table.
		if (bundle is null || registry.Extensions.Count == 0)
		{
			return Array.Empty<ExtensionTableState>();
		}

		ExtensionBundle analysisBundle = bundle.ToExtensionBundle( registry.IsExtensionMetricId);
		// Starts with the bundle's own metric ids, compared ordinally, and grows as running
		// extensions contribute their outputs.
		HashSet<string> metricIds = bundle.Metrics.Select( metric => metric.MetricId).ToHashSet( StringComparer.Ordinal);
		// Holds the ids of running extensions already processed; it is checked against `DependsOn`
		// for each later extension.
		HashSet<string> running = new();
		List< ExtensionTableState > states = new();
		
		
		foreach (IAnalysisExtension extension in registry.Extensions)
		{
			string id = extension.Info.Id;
			IAnalysisExtension extensionValue = extension;
			bool isAvailable = await registry.IsAvailable( id);
			bool isEnabled = await registry.IsEnabled( id);
			
			// The missing dependency is the first `DependsOn` id not yet in `running`. A
			// dependency listed later in the registry, or one that is not running, is therefore
			// reported as missing.
			ExtensionTableState state = new( extensionValue, isAvailable, isEnabled, registry.IsActiveInBundle( bundle, id),
					registry.IsSwitchedInBundle( bundle, id), IsApplicable( extension, analysisBundle, registry.GetConfiguration( bundle, id), metricIds),
					extension.Info.DependsOn.FirstOrDefault( dependency => !running.Contains( dependency)),
					registry.GetConfiguration( bundle, id));
			
			// Example: if A declares output "x" and B needs "x", B is judged applicable only when
			// A is running and comes before B.
			if( state.IsRunning)
			{
				running.Add( id);
				metricIds.UnionWith( Outputs( extension, analysisBundle, registry.GetConfiguration( bundle, id)));
			}

			states.Add( state);
		}

		return states;
	}


	public async Task SetActive( string bundleId, string extensionId, bool active)
	{
		MeasurementBundle bundle = await measurementService.GetMeasurementBundle( bundleId);
		
		// When the bundle is missing, or the registry returns false, nothing is saved and no
		// notification is raised.
		if( bundle is null || registry.SetActiveInBundle( bundle, extensionId, active) is false)
		{
			return;
		}

		if( active)
		{
			StoredExtension stored = bundle.Extensions.FirstOrDefault( entry => entry.ExtensionId == extensionId);

			// On activation, a configuration is seeded from the database default only when the
			// stored entry is missing or has no configuration and the extension has at least one
			// setting. An existing configuration is kept.
			if( stored?.Configuration is null)
			{
				IAnalysisExtension extension = registry.Find(extensionId);
				if( extension?.Settings is { Count: > 0 })
				{
					registry.SetConfigurationInBundle( bundle, extensionId, ( await registry.GetDatabaseDefault( extensionId)).Json);
				}
			}
		}

		// The bundle is saved before the notification is raised, so a listener that reloads the
		// bundle reads the saved state.
		await measurementService.UpdateMeasurementBundle( bundle);
		registry.NotifyActivationChanged( extensionId, bundleId);
	}


	public async Task SetConfiguration( string bundleId, string extensionId, string json)
	{
		MeasurementBundle bundle = await measurementService.GetMeasurementBundle( bundleId);
		
		if( bundle is null || registry.SetConfigurationInBundle( bundle, extensionId, json) is false)
		{
			return;
		}

		await measurementService.UpdateMeasurementBundle( bundle);
		registry.NotifyActivationChanged( extensionId, bundleId);
	}


	public async Task<IReadOnlyList<IAnalysisExtension>> Suggestions( string bundleId)
	{
		// Suggests extensions that are available, enabled, applicable and have no missing
		// dependency, and that are neither active nor have a stored switch setting for this
		// bundle.
		return ( await Describe( bundleId))
				.Where( state => state is not null && state.IsAvailable && state.IsEnabled && !state.IsActive
						&& !state.IsSwitched && state.IsApplicable && state.MissingDependency is null)
				.Select( state => state.Extension).ToList();
	}


	/// <summary>
	/// Any exception thrown by the extension's `Declare`, or by the input check, counts as not
	/// applicable, so one failing extension leaves the rest of the table intact.
	/// </summary>
	private static bool IsApplicable( IAnalysisExtension extension, ExtensionBundle bundle, ExtensionConfiguration configuration, HashSet<string> metricIds)
	{
		try
		{
			return extension.Declare( bundle, configuration).Any( group => group.HasInputs( metricIds.Contains));
		}
		catch( Exception)
		{
			return false;
		}
	}


	/// <summary>
	/// The metric ids an extension declares as outputs, in any of its groups.
	/// </summary>
	private static IEnumerable<string> Outputs( IAnalysisExtension extension, ExtensionBundle bundle, ExtensionConfiguration configuration)
	{
		try
		{
			// `ToList` forces the lazy `SelectMany` inside the try, so an exception raised while
			// enumerating the groups is caught here as well.
			return extension.Declare( bundle, configuration).SelectMany( group => group.Outputs).Select( output => output.MetricId).ToList();
		}
		catch( Exception)
		{
			return Array.Empty<string>();
		}
	}
	

}
