using System.Collections.Concurrent;
using CorUI.Services.Keychain;
using CorUI.Services.Window;
using Zalralix.Services;

namespace Zalralix.TestDoubles;

// What the Zalralix test hosts put where the Windows build adds the WPF services (AddWpf), and the licence a test's own
// setup answers as unlocked. Linked into each Zalralix test project.

/// <summary>Keychain kept in memory for the test run; like the system's, it outlives a host.</summary>
internal sealed class MemoryKeychain : IKeychainService
{
    private static readonly ConcurrentDictionary<string, string> _values = new();
    public Task<bool> Store(string key, string value) { _values[key] = value; return Task.FromResult(true); }
    public Task<string?> Retrieve(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
    public Task<bool> Delete(string key) => Task.FromResult(_values.TryRemove(key, out _));
    public Task<bool> Contains(string key) => Task.FromResult(_values.ContainsKey(key));
    public Task<bool> StoreCredential(string service, string account, string password) => Store($"{service}/{account}", password);
    public Task<string?> RetrievePassword(string service, string account) => Retrieve($"{service}/{account}");
    public Task<bool> DeleteCredential(string service, string account) => Delete($"{service}/{account}");
    public Task<bool> ContainsCredential(string service, string account) => Contains($"{service}/{account}");
}

/// <summary>Stands for the WPF window service; the browser one needs a renderer's JS runtime.</summary>
internal sealed class NoWindows : IWindowService
{
    public Task OpenWindow(CorUI.WindowConfiguration config, bool asMainWindow = false) => Task.CompletedTask;
    public Task CloseWindow(string windowId) => Task.CompletedTask;
}

/// <summary>Zalralix unlocked, as a test's own setup answers it to begin behind the licence.</summary>
internal sealed class UnlockedLicence : IZalralixLicence
{
    public event EventHandler? Changed { add { } remove { } }
    public Task<bool> IsUnlocked() => Task.FromResult(true);
}
