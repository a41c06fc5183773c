/*
 * Reports the product name, the build version and a hard-coded "ok" status as an MCP tool. The
 * version is read from the executing assembly's informational version attribute.
 */
using System.ComponentModel;
using System.Reflection;
using ModelContextProtocol.Server;

namespace Zalralix.Mcp.Tools;

[McpServerToolType]
public sealed class ServerInfoTool
{
    [McpServerTool(Name = ToolNames.GetServerInfo)]
    [Description("Returns basic information about the running Zalralix MCP server (product, version, status).")]
    public static ServerInfo GetServerInfo()
    {
        // Falls back to "unknown" when the assembly carries no informational version attribute.
        string version = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

        return new ServerInfo("Zalralix", version, "ok");
    }

    public sealed record ServerInfo(string Product, string Version, string Status);
}
