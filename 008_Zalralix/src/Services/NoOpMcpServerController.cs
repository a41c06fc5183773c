namespace Zalralix.Services;

/// <summary>
/// Fallback used where no embedded host is available.
/// Reports the listener as unavailable and silently ignores lifecycle calls.
/// </summary>
public sealed class NoOpMcpServerController : IMcpServerController
{
    /// <summary>
    /// Always reports unavailable, so callers can hide the listener settings; the values below
    /// never reflect what ApplyAsync was given.
    /// </summary>
    public bool IsAvailable => false;

    public bool IsRunning => false;

    public bool Enabled => false;

    public int Port => 0;

    public string? LastError => null;

    /// <summary>
    /// Ignores every argument and finishes at once; LastError stays null even when enabling is
    /// asked for.
    /// </summary>
    public Task ApplyAsync(bool enabled, int port)
        => Task.CompletedTask;

    public IReadOnlyList<McpConnectionInfo> Connections => [];

    public event Action? Changed { add { } remove { } }
}
