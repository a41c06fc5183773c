namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Internal control-flow signal thrown when the harvest consumer's fan-out channel
/// has been dropped. The catch site should terminate the run cleanly and not
/// surface it as a failure.
///
/// Distinct from <see cref="System.OperationCanceledException"/> so the catch
/// site can tell "consumer simply went away" from genuine cancellation paths.
/// </summary>
public sealed class HarvestConsumerGoneException(string message)
    : Exception(message);
