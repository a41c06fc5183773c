namespace Zalralix.Mcp;

/// <summary>Names of the tools that other code refers to.</summary>
public static class ToolNames
{
    public const string GetServerInfo = McpRequestGuard.ServerInfoTool;
    public const string GetRecentMeasurements = "get_recent_measurements";
    public const string ListWindows = "list_windows";
    public const string ListNavigationTargets = "list_navigation_targets";
}
