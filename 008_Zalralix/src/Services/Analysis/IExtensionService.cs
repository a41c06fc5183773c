/*
 * Defines the contract for reading, queuing and immediately computing extension results for a
 * group. `NoOpExtensionService` is a do-nothing implementation: it returns fresh empty
 * dictionaries, ignores queued work and keeps no event subscribers.
 */
using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Extensions;


namespace Zalralix.Services.Analysis;

public interface IExtensionService
{
	event Action OnResultsComputed;


	Task<IReadOnlyDictionary< string, ExtensionResult>> GetResults( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration);


	void QueueComputation( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration, CompactMeasurement measurement);


	Task<IReadOnlyDictionary<string, object>> ComputeNow( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration, CompactMeasurement measurement, CancellationToken cancellationToken = default, ExtensionReference reference = null);


	/// <summary>
	/// This default interface method does nothing, so implementers need not override it.
	/// </summary>
	void Reset()
	{
	}
}


public class NoOpExtensionService : IExtensionService
{
	/// <summary>
	/// Both accessors are empty, so subscribing stores no handler and the event never fires.
	/// </summary>
	public event Action OnResultsComputed
	{
		add
		{
		}
		remove
		{
		}
	}


	public Task<IReadOnlyDictionary< string, ExtensionResult>> GetResults( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration)
	{
		return Task.FromResult<IReadOnlyDictionary< string, ExtensionResult>>( new Dictionary< string, ExtensionResult>());
	}


	/// <summary>
	/// The request is discarded, so no result ever becomes available through `GetResults`.
	/// </summary>
	public void QueueComputation( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration, CompactMeasurement measurement)
	{
	}


	public Task<IReadOnlyDictionary<string, object>> ComputeNow( IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration, CompactMeasurement measurement, CancellationToken cancellationToken = default, ExtensionReference reference = null)
	{
		// Each call returns a new empty dictionary, whatever the extension, group or reference
		// passed in.
		return Task.FromResult<IReadOnlyDictionary<string, object>>( new Dictionary<string, object>());
	}
}
