/*
 * Exposes the collector's recent-measurement log as an MCP tool. The optional since timestamp is
 * forwarded unchanged to GetRecent, and its list is returned as is for the SDK to serialize.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Zalralix.Mcp.Dtos;

namespace Zalralix.Mcp.Tools;

[McpServerToolType]
public sealed class RecentMeasurementsTools (McpMeasurementCollector collector)
{
	[McpServerTool (Name = ToolNames.GetRecentMeasurements)]
	[Description ("Returns metadata for measurements the hub reported recently, including device-initiated ones (e.g. someone pressed the button on a glossmeter). These are notifications only - the values are not stored. To capture values, use connect_and_measure.")]
	public IReadOnlyList<RecentMeasurementDto> GetRecentMeasurements (
		[Description ("Optional ISO-8601 timestamp; only measurements received strictly after this are returned.")]
		DateTimeOffset? since = null)
		=> collector.GetRecent (since);
}
