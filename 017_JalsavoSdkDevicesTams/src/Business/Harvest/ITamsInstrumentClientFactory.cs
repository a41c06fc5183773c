namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Creates TAMS instrument clients and supplies default exchange timing policy.
/// </summary>
public interface ITamsInstrumentClientFactory
{
    /// <summary>Default retry policy for instrument exchanges.</summary>
    TamsRetryPolicy DefaultPolicy { get; }

    /// <summary>
    /// Create a client for the instrument at <paramref name="address"/>.
    /// </summary>
    TamsInstrumentClient Create(string address, TamsRetryPolicy? policy = null);
}
