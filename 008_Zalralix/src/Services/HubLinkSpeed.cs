namespace Zalralix.Services;

/// <summary>
///   What a link to the hub at an address measured: the round trip, the throughput if any, and, when known, the
///   interface, its frequency and its signal.
/// </summary>
public sealed record HubLinkSpeed( string Address, double LatencyMilliseconds, double? MegabytesPerSecond,
	string? InterfaceType = null, int? FrequencyMhz = null, int? SignalDbm = null )
{
	/// <summary>
	///   The bearer's frequency rounded to the one a person would name it by.
	/// </summary>
	public string? Band => FrequencyMhz switch
	{
		null => null,
		< 3000 => "2.4",
		< 5925 => "5",
		_ => "6",
	};
}
