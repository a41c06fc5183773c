/*
 * Owns the MCP listener's lifetime and its settings: the constructor loads settings once and gives
 * their keys to an McpAccess whose callback writes key changes back to disk. Start, stop and apply
 * run one at a time behind a semaphore, while a separate lock keeps key saves and settings
 * replacement from interleaving. Changed is raised for key changes forwarded from McpAccess and
 * whenever the listener starts, fails to start or stops.
 */
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

public sealed record McpConfiguration(string SettingsDirectory);

/// <summary>
/// Owns the local MCP listener: its start, stop, port and the API keys that admit callers --
/// for the Settings page and the tray menu, which only ever learn about it through the service.
/// </summary>
public sealed class McpServerController : IMcpServerController
{
    private readonly IServiceProvider _appServices;
    private readonly McpConfiguration _configuration;
    private readonly McpAccess _access;
    private McpSettings _settings;
    private ZalralixMcpServer? _server;
    /// <summary>
    /// Only one of start, stop or apply touches _server at a time; being async, callers wait
    /// without holding a thread.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _saveLock = new();

    public McpServerController(IServiceProvider appServices, McpConfiguration configuration)
    {
        _appServices = appServices;
        _configuration = configuration;
        _settings = McpSettingsStore.Load(configuration.SettingsDirectory);
        // Runs whenever McpAccess changes its keys; ToList snapshots the keys passed in, and the
        // lock stops this save from racing ApplyAsync replacing _settings.
        _access = new McpAccess(_settings.Keys, keys =>
        {
            using var _ = _saveLock.EnterScope();
            _settings.Keys = keys.ToList();
            McpSettingsStore.Save(_configuration.SettingsDirectory, _settings);
        });
        _access.Changed += () => Changed?.Invoke();
    }

    public event Action? Changed;

    public IReadOnlyList<McpKeyInfo> Keys => _access.Keys;

    public IReadOnlyList<McpConnectionInfo> Connections => _access.Connections;

    public IReadOnlyList<McpCallInfo> Calls(string keyId) => _access.Calls(keyId);

    public Task<string> CreateKeyAsync(string name, global::Zalralix.Services.Intents.IntentCallerRights rights)
        => Task.FromResult(_access.Create(name, rights));

    public Task SetRightsAsync(string keyId, global::Zalralix.Services.Intents.IntentCallerRights rights)
    {
        _access.SetRights(keyId, rights);
        return Task.CompletedTask;
    }

    public Task RevokeKeyAsync(string keyId)
    {
        _access.Revoke(keyId);
        return Task.CompletedTask;
    }

    public bool IsAvailable => true;

    public bool IsRunning => _server is not null;

    public bool Enabled => _settings.Enabled;

    public int Port => _settings.Port;

    public string? LastError { get; private set; }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a cancelled wait leaves nothing to release.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A start while already running does nothing; a new port or flag must go through
            // ApplyAsync.
            if (_server is not null)
            {
                return;
            }

            await StartServerLockedAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await StopServerLockedAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Applies changed settings from the UI and restarts the listener if it is running.</summary>
    public async Task ApplyAsync(bool enabled, int port)
    {
        await _gate.WaitAsync();
        try
        {
            using (_saveLock.EnterScope())
            {
                // A fresh object keeps the current key list while swapping the flag and port, and
                // is saved before the restart, so a failed start still leaves the new values
                // stored.
                _settings = new McpSettings
                {
                    Enabled = enabled,
                    Port = port,
                    Keys = _settings.Keys
                };
                McpSettingsStore.Save(_configuration.SettingsDirectory, _settings);
            }

            // Stopping and starting picks up the new port; when enabled is now false, the start
            // step returns early and the listener stays down.
            await StopServerLockedAsync();
            await StartServerLockedAsync(CancellationToken.None);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StartServerLockedAsync(CancellationToken cancellationToken)
    {
        // Cleared first so a stale failure is not shown once the listener is disabled or starts
        // cleanly.
        LastError = null;
        if (!_settings.Enabled)
        {
            return;
        }

        try
        {
            var server = new ZalralixMcpServer(_appServices, _settings.ToOptions(), _access);
            await server.StartAsync(cancellationToken);
            _server = server;
        }
        catch (Exception ex)
        {
            // The exception is not rethrown: IsRunning stays false and the message waits in
            // LastError for the UI.
            LastError = ex.Message;
            _server = null;
            RLog.Error(ex, "MCP server failed to start on port {Port}.", _settings.Port);
        }

        Changed?.Invoke();
    }

    private async Task StopServerLockedAsync()
    {
        if (_server is null)
        {
            return;
        }

        try
        {
            await _server.StopAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Error while stopping the MCP server.");
        }

        // Cleared even when stopping threw, so a later start is not skipped as already running.
        _server = null;
        Changed?.Invoke();
    }
}
