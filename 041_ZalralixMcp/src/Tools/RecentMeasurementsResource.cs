/*
 * Publishes the collector's recent-measurement log as a fixed JSON resource. It passes null as the
 * since filter that the matching tool exposes, and serializes the result with default
 * JsonSerializer settings.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using Zalralix.Mcp.Dtos;

namespace Zalralix.Mcp.Tools;

/// <summary>
/// Exposes the recent-measurements log as a parameterless resource
/// (<c>measurements://recent</c>) alongside the tool.
/// </summary>
[McpServerResourceType]
public sealed class RecentMeasurementsResource (McpMeasurementCollector collector)
{
	/// <summary>
	/// The template has no placeholders, so this is the resource's only address.
	/// </summary>
	public const string Uri = "measurements://recent";

	[McpServerResource (UriTemplate = Uri, Name = "recent_measurements", MimeType = "application/json")]
	[Description ("Metadata for measurements the hub reported recently, including device-initiated ones (e.g. a glossmeter button press). Notifications only - the values are not stored.")]
	public string GetRecentMeasurements ()
		=> JsonSerializer.Serialize (collector.GetRecent (null));
}
