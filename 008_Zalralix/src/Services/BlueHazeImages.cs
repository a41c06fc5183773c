using System.Collections.Generic;

namespace Zalralix.Services;

/// <summary>The identifiers of the Blue Haze metrics that hold images.</summary>
public static class BlueHazeImages
{
	/// <summary>
	/// Membership ignores case, so an identifier in upper or lower case matches the same metric.
	/// </summary>
	public static readonly IReadOnlySet<string> MetricIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
	{
		"27a75f9c-5a3e-4447-8977-f6a67cf881b6",
		"32f9ed0b-7443-4e0e-929d-a022b251a149",
		"177c2ca1-4227-4d9e-94e5-6af75d799779"
	};
}
