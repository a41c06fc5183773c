using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalsavo.SeltaVex.Licensing.Platform;

/// <summary>Records licence revocations pulled from the entitlement service.</summary>
/// <remarks>
/// <para>
/// The set is persisted next to the other entitlement state so a revoked licence stays revoked
/// across restarts and through an offline grace window: a licence revoked the moment before
/// the network drops must still be treated as revoked when the app next starts.
/// </para>
/// </remarks>
public sealed class RevocationStore
{
    /// <summary>
    /// Identifiers compare case-insensitively, so a revocation reported as "ABC" also matches a
    /// token carrying "abc".
    /// </summary>
    private readonly HashSet<string> _revoked =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    /// <summary>Cursor of the last successful sync; empty means "full sync".</summary>
    private string _lastSyncAsOf = "";

    private readonly string? _persistencePath;

    /// <param name="persistencePath">
    /// File the revocation set is saved to, or <see langword="null"/> to keep it in memory
    /// only. The file is created on first save.
    /// </param>
    public RevocationStore(string? persistencePath = null)
    {
        _persistencePath = persistencePath;
        // Loading in the constructor means the persisted set is in force before the first Sync, so
        // a restart while offline still sees earlier revocations.
        Load();
    }

    /// <summary>Whether a licence token identifier is known to be revoked.</summary>
    public bool IsRevoked(string? tokenIdentifier)
    {
        // Null or empty identifiers are never reported as revoked.
        if (string.IsNullOrEmpty(tokenIdentifier))
        {
            return false;
        }
        lock (_gate)
        {
            return _revoked.Contains(tokenIdentifier);
        }
    }

    /// <summary>Fetches the delta since the last sync, merges it and saves the set.</summary>
    /// <returns>Whether the set changed; <see langword="false"/> also when the fetch failed.</returns>
    public async Task<bool> Sync(LicencePlatformClient client, CancellationToken cancellationToken = default)
    {
        string cursor;
        // The cursor is read under the lock but the fetch runs outside it, so IsRevoked is not
        // blocked for the length of a network call.
        lock (_gate)
        {
            cursor = _lastSyncAsOf;
        }

        RevocationDelta? delta = await client.FetchRevocations(
            cursor == "" ? null : cursor, cancellationToken);
        // A failed fetch leaves both the set and the cursor untouched, so the next Sync asks again
        // from the same point.
        if (delta is null)
        {
            return false;
        }

        lock (_gate)
        {
            int before = _revoked.Count;
            // The set only grows: a delta adds identifiers and nothing here removes one, so
            // duplicates leave the count unchanged.
            foreach (string identifier in delta.Revoked)
            {
                _revoked.Add(identifier);
            }
            // The cursor advances even when the delta added nothing new, so an empty delta still
            // moves the sync point forward.
            _lastSyncAsOf = delta.AsOf;
            bool changed = _revoked.Count != before;
            // Saving inside the lock keeps the file in step with the set and the cursor written
            // just above.
            Save();
            return changed;
        }
    }

    private void Load()
    {
        if (_persistencePath is null || !File.Exists(_persistencePath))
        {
            return;
        }
        try
        {
            PersistedState? state = System.Text.Json.JsonSerializer.Deserialize<PersistedState>(
                File.ReadAllText(_persistencePath));
            if (state is not null)
            {
                // A missing list or cursor in the file is read as empty, which makes the next Sync
                // a full one.
                foreach (string id in state.Revoked ?? [])
                {
                    _revoked.Add(id);
                }
                _lastSyncAsOf = state.AsOf ?? "";
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Unreadable state: start empty.
        }
    }

    private void Save()
    {
        if (_persistencePath is null)
        {
            return;
        }
        try
        {
            // The list is copied from the set here, so serialisation never enumerates the live
            // set.
            var state = new PersistedState(_revoked.ToList(), _lastSyncAsOf);
            File.WriteAllText(_persistencePath,
                System.Text.Json.JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the in-memory set; the next save retries.
        }
    }

    private sealed record PersistedState(List<string> Revoked, string AsOf);
}
