namespace Zalralix.Services;

/// <summary>
/// Controls the local MCP server and reports its current state.
/// </summary>
public interface IMcpServerController
{
    bool IsAvailable { get; }
    bool IsRunning { get; }
    bool Enabled { get; }
    int Port { get; }
    /// <summary>
    /// Holds the text of the most recent failure.
    /// </summary>
    string LastError { get; }
    /// <summary>
    /// Applies all settings together, so a change to one passes the others unchanged.
    /// </summary>
    Task ApplyAsync(bool enabled, int port);
    /// <summary>The clients connected now.</summary>
    IReadOnlyList<McpConnectionInfo> Connections { get; }
    /// <summary>Raised when the server state, the keys or the connected clients change.</summary>
    event Action? Changed;
}
