using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using ModelContextProtocol.Server;
using Zalralix.Services;
using Zalralix.Services.Intents;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

/// <summary>Issues and validates MCP client keys, and tracks who is connected.</summary>
public sealed class McpAccess
{
    /// <summary>Human-recognizable prefix of every client key.</summary>
    public const string KeyPrefix = "omx_";
    /// <summary>Authentication type of keys presented in a <c>Bearer</c> header.</summary>
    public const string AuthenticationType = "ZalralixMcpKey";
    /// <summary>Calls kept in memory.</summary>
    private const int MaxCalls = 500;

    private readonly List<McpStoredKey> _keys;
    private readonly Action<IReadOnlyList<McpStoredKey>>? _persist;
    private readonly Lock _lock = new();
    private readonly Lock _saveLock = new();
    private readonly Dictionary<string, Connection> _connections = new(StringComparer.Ordinal);
    /// <summary>Newest first; bounded, lost on restart.</summary>
    private readonly LinkedList<McpCallInfo> _calls = [];

    /// <summary>
    /// <paramref name="persist"/> receives every saved snapshot, one at a time.
    /// </summary>
    public McpAccess(
        IEnumerable<McpStoredKey>? keys = null,
        Action<IReadOnlyList<McpStoredKey>>? persist = null)
    {
        _keys = keys?.ToList() ?? [];
        _persist = persist;
    }

    /// <summary>The external-caller consent, to be told when a client leaves.</summary>
    public ExternalCallerConsent? Consent { get; set; }

    /// <summary>Raised when the keys, their rights or the connected clients change; may come from any thread.</summary>
    public event Action? Changed;

    public IReadOnlyList<McpKeyInfo> Keys
    {
        get
        {
            using var _ = _lock.EnterScope();
            return [.. _keys.Select(Info)];
        }
    }

    public IReadOnlyList<McpConnectionInfo> Connections
    {
        get
        {
            using var _ = _lock.EnterScope();
            return [.. _connections.Values
                .Select(connection => new McpConnectionInfo(
                    connection.Session,
                    connection.Key.Id,
                    connection.Key.Name,
                    connection.Server.ClientInfo?.Name,
                    connection.Since))
                .OrderBy(connection => connection.Since)];
        }
    }

    /// <summary>Calls of one key, newest first.</summary>
    public IReadOnlyList<McpCallInfo> Calls(string keyId)
    {
        using var _ = _lock.EnterScope();
        return [.. _calls.Where(call => call.KeyId == keyId)];
    }

    /// <summary>The secret is returned once, never stored.</summary>
    public string Create(string name, IntentCallerRights rights)
    {
        // 32 random bytes give a 43-character base64url tail after the four-character prefix once
        // the padding is trimmed, so the secret fits in a header without escaping.
        var secret = KeyPrefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var key = new McpStoredKey
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Name = string.IsNullOrWhiteSpace(name) ? "Client" : name.Trim(),
            Rights = rights,
            Hash = Hash(secret),
            Hint = secret[..(KeyPrefix.Length + 4)] + "…",
            CreatedAt = DateTimeOffset.UtcNow,
        };
        lock (_lock) _keys.Add(key);
        RLog.Info("MCP key {Name} ({Id}) created with rights: {Rights}.", key.Name, key.Id, rights);
        Save();
        return secret;
    }

    /// <summary>Consent given under the old rights is forgotten.</summary>
    public void SetRights(string keyId, IntentCallerRights rights)
    {
        List<string> sessions;
        lock (_lock)
        {
            var key = _keys.FirstOrDefault(key => key.Id == keyId);
            if (key is null || key.Rights == rights) return;
            key.Rights = rights;
            // Sessions are gathered under the lock but consent is forgotten outside it, so the
            // consent object is never called while the key lock is held.
            sessions = [.. _connections.Values.Where(connection => connection.Key.Id == keyId).Select(connection => connection.Session)];
        }
        // Both per-session and per-key consent are forgotten so that nothing granted under the old
        // rights carries over.
        foreach (var session in sessions) Consent?.Forget(session);
        Consent?.ForgetKey(keyId);
        RLog.Info("MCP key {Id}: rights now {Rights}.", keyId, rights);
        Save();
    }

    public void Revoke(string keyId)
    {
        List<Connection> dropped;
        lock (_lock)
        {
            if (_keys.RemoveAll(key => key.Id == keyId) == 0) return;
            dropped = [.. _connections.Values.Where(connection => connection.Key.Id == keyId)];
            // Connections are removed under the lock before their tokens are cancelled, so
            // callbacks run by the cancellation see the connection already gone.
            foreach (var connection in dropped) _connections.Remove(connection.Session);
        }
        foreach (var connection in dropped)
        {
            connection.Revoked.Cancel();
            Consent?.Forget(connection.Session);
        }
        Consent?.ForgetKey(keyId);
        RLog.Info("MCP key {Id} revoked, {Count} connection(s) dropped.", keyId, dropped.Count);
        Save();
    }

    /// <summary>Validates a <c>Bearer</c> header; <c>null</c> is a bad key.</summary>
    public McpStoredKey? Authenticate(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        // Only the hash of the presented secret is compared, so a key is never held in clear;
        // whitespace around it is ignored.
        var presented = Encoding.ASCII.GetBytes(Hash(authorization["Bearer ".Length..].Trim()));
        // Every stored hash is compared in fixed time, so the match time does not depend on how
        // many leading characters agree.
        lock (_lock) return _keys.FirstOrDefault(key =>
            CryptographicOperations.FixedTimeEquals(presented, Encoding.ASCII.GetBytes(key.Hash)));
    }

    /// <summary>Null for a principal that is not a client key.</summary>
    public McpStoredKey? KeyOf(ClaimsPrincipal? user)
    {
        var id = user?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        lock (_lock) return id is null ? null : _keys.FirstOrDefault(key => key.Id == id);
    }

    /// <summary>The principal client keys authenticate as.</summary>
    public static ClaimsPrincipal Principal(McpStoredKey key) => new(new ClaimsIdentity(
    [
        new Claim(ClaimTypes.NameIdentifier, key.Id),
        new Claim(ClaimTypes.Name, key.Name),
    ], AuthenticationType));

    public static IntentCaller Caller(McpStoredKey key, string session) =>
        new(key.Id, key.Name, key.Rights, session);

    /// <summary>The connection's token is cancelled when the key is revoked; an already revoked key gets an already cancelled token.</summary>
    public CancellationToken Open(McpStoredKey key, McpServer server, string session)
    {
        var connection = new Connection(session, key, server, DateTimeOffset.UtcNow, new());
        lock (_lock)
        {
            // A key revoked between authentication and opening must not register a connection, or
            // it would outlive the revocation.
            if (!_keys.Any(stored => stored.Id == key.Id))
            {
                // The unused source is disposed here because no connection record will ever own
                // it.
                connection.Revoked.Dispose();
                return new CancellationToken(true);
            }
            _connections[session] = connection;
            key.LastUsedAt = connection.Since;
        }
        RLog.Info("MCP client connected with key {Name} ({Id}), session {Session}.", key.Name, key.Id, session);
        Save();
        return connection.Revoked.Token;
    }

    /// <summary>The token of one connection; none for an unknown session.</summary>
    public CancellationToken ConnectionToken(string? session)
    {
        lock (_lock) return session is not null && _connections.TryGetValue(session, out var connection)
            ? connection.Revoked.Token : CancellationToken.None;
    }

    /// <summary>Raises <see cref="Changed"/> once, when the client has introduced itself.</summary>
    public void Introduced(string? session)
    {
        lock (_lock)
        {
            if (session is null || !_connections.TryGetValue(session, out var connection)
                || connection.Introduced || connection.Server.ClientInfo is null) return;
            // Connection is an immutable record, so the flag is set by replacing the entry; the
            // check above makes Changed fire only once per session.
            _connections[session] = connection with { Introduced = true };
        }
        Changed?.Invoke();
    }

    public void Close(string session)
    {
        Connection? connection;
        // Removing first makes a second Close of the same session a no-op, so the source is
        // cancelled and disposed once.
        lock (_lock) _connections.Remove(session, out connection);
        if (connection is null) return;
        connection.Revoked.Cancel();
        connection.Revoked.Dispose();
        Consent?.Forget(session);
        RLog.Info("MCP client of key {Name} disconnected (session {Session}).", connection.Key.Name, session);
        Changed?.Invoke();
    }

    /// <summary>Keeps the call in the bounded history.</summary>
    public void Record(McpStoredKey key, string tool, string outcome, string? detail)
    {
        lock (_lock)
        {
            _calls.AddFirst(new McpCallInfo(DateTimeOffset.UtcNow, key.Id, tool, outcome, detail));
            while (_calls.Count > MaxCalls) _calls.RemoveLast();
            key.LastUsedAt = DateTimeOffset.UtcNow;
        }
        RLog.Info("MCP {Key}: {Tool} -> {Outcome}{Detail}",
            key.Name, tool, outcome, detail is null ? "" : $" ({detail})");
        Changed?.Invoke();
    }

    /// <summary>At shutdown, so no connection outlives the console.</summary>
    public void CloseAll()
    {
        List<string> sessions;
        // Sessions are copied first because Close takes the lock and changes the dictionary.
        lock (_lock) sessions = [.. _connections.Keys];
        foreach (var session in sessions) Close(session);
    }

    private static McpKeyInfo Info(McpStoredKey key) =>
        new(key.Id, key.Name, key.Rights, key.Hint, key.CreatedAt, key.LastUsedAt);

    private static string Hash(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>Consistent snapshot, one save at a time; the key lock is not held while persisting.</summary>
    private void Save()
    {
        // The save lock serializes persist calls so snapshots are delivered in order, while the
        // key lock is held only for copying.
        using (_saveLock.EnterScope())
        {
            List<McpStoredKey> keys;
            // Keys are copied so the persist callback never sees later changes to rights or last
            // use made under the key lock.
            lock (_lock) keys = [.. _keys.Select(key => new McpStoredKey
            {
                Id = key.Id,
                Name = key.Name,
                Rights = key.Rights,
                Hash = key.Hash,
                Hint = key.Hint,
                CreatedAt = key.CreatedAt,
                LastUsedAt = key.LastUsedAt,
            })];
            _persist?.Invoke(keys);
        }
        // Changed is raised outside both locks so handlers may call back into this class.
        Changed?.Invoke();
    }

    private sealed record Connection(
        string Session,
        McpStoredKey Key,
        McpServer Server,
        DateTimeOffset Since,
        CancellationTokenSource Revoked,
        bool Introduced = false);
}
