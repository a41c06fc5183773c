/*
 * Keeps the allow-always tool grants as a set of tool names, read once from a single Keychain slot
 * as JSON and then served from memory. Load fills that cache under a semaphore, so callers
 * arriving together on first use cause one Keychain read. SetAlwaysAllowed and Clear change the
 * cached set in place and then call Persist. Persist either writes the set back or deletes the
 * slot, and then raises Changed. A missing service, a blank value or a read error all give an
 * empty set.
 */
using CorUI.Services.Keychain;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services.Ai.Tools;
using System.Text.Json;

namespace Zalralix.Services.Ai.Permissions;

/// <summary>
/// Allow-always grants, held as one Keychain item. Tool *names* only — never
/// any key material. Backed by an in-memory set
/// so the permission prompt and the settings list answer instantly.
/// </summary>
public sealed class KeychainAiPermissionStore : IAiPermissionStore
{
    private readonly IKeychainService? _keychainService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first Load. After that it is the one shared set that every read returns and
    /// every change edits in place.
    /// </summary>
    private HashSet<string>? _allowed;

    private const string Slot = "AI-Tool-Permissions";

    public KeychainAiPermissionStore(IKeychainService? keychainService = null)
    {
        _keychainService = keychainService;
    }

    public event Action? Changed;

    public async Task<IReadOnlyCollection<string>> ListAlwaysAllowed()
    {
        return (await Load()).OrderBy(name => name).ToList();
    }

    public async Task<bool> IsAlwaysAllowed(string toolName)
    {
        return (await Load()).Contains(toolName);
    }

    public async Task SetAlwaysAllowed(string toolName, bool allowed)
    {
        var set = await Load();
        // Add and Remove return false when the set already matches the request, so granting again
        // or revoking an absent name skips the write and the Changed event.
        var changed = allowed ? set.Add(toolName) : set.Remove(toolName);

        if (!changed)
            return;

        await Persist(set);
    }

    public async Task Clear()
    {
        var set = await Load();
        if (set.Count == 0)
            return;

        set.Clear();
        await Persist(set);
    }

    private async Task<HashSet<string>> Load()
    {
        // This fast path skips the semaphore once the cache exists.
        if (_allowed != null)
            return _allowed;

        await _gate.WaitAsync();
        try
        {
            // The ??= checks again after taking the gate, so a caller that waited reuses the set
            // loaded by the first caller instead of reading a second time.
            _allowed ??= await ReadFromKeychain();
            return _allowed;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HashSet<string>> ReadFromKeychain()
    {
        if (_keychainService == null)
            return new HashSet<string>();

        try
        {
            var json = await _keychainService.Retrieve(Slot);
            if (string.IsNullOrWhiteSpace(json))
                return new HashSet<string>();

            return JsonSerializer.Deserialize<HashSet<string>>(json) ?? new HashSet<string>();
        }
        catch (Exception exception)
        {
            RLog.Warning("Failed to read AI permissions: {Message}", exception.Message);
            return new HashSet<string>();
        }
    }

    private async Task Persist(HashSet<string> allowed)
    {
        if (_keychainService != null)
        {
            try
            {
                // An empty set removes the slot rather than storing an empty JSON array. A later
                // read then hits a blank value or an error, and both become an empty set.
                if (allowed.Count == 0)
                {
                    await _keychainService.Delete(Slot);
                }
                else
                {
                    await _keychainService.Store(Slot, JsonSerializer.Serialize(allowed));
                }
            }
            catch (Exception exception)
            {
                RLog.Warning("Failed to write AI permissions: {Message}", exception.Message);
            }
        }

        // This runs whether or not a Keychain service exists or the write failed, so listeners
        // always see the in-memory state.
        Changed?.Invoke();
    }
}
