using System.Net.Http;
using System.Text.Json;
using Jalsavo.SeltaVex.Licensing.Platform;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services
{
    /// <summary>
    /// Wires the licence platform (revocation sync) into the offline licence flow. The endpoint
    /// can be overridden by a small JSON config (<c>{ "baseUrl": "https://..." }</c>) in the
    /// settings directory; without a config file the default endpoint is used, and a config with
    /// an empty or missing baseUrl disables the platform.
    /// </summary>
    public sealed class LicencePlatformBridge
    {
        private const string DefaultBaseUrl = "https://licensing.vendor.example";
        private static readonly TimeSpan SyncInterval = TimeSpan.FromHours(1);

        private readonly RevocationStore _revocations;
        private readonly LicencePlatformClient? _client;
        /// <summary>
        /// MinValue makes the first SyncInBackground call sync right away.
        /// </summary>
        private DateTime _lastSyncUtc = DateTime.MinValue;

        public LicencePlatformBridge(string settingsDirectory)
        {
            _revocations = new RevocationStore(Path.Combine(settingsDirectory, "LicenceRevocations.json"));

            var configPath = Path.Combine(settingsDirectory, "LicencePlatform.json");
            // No config file gives null and so the default endpoint; a config with an empty
            // baseUrl gives "" and so no client at all.
            var baseUrl = ReadConfiguredBaseUrl(configPath) ?? DefaultBaseUrl;
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                _client = new LicencePlatformClient(http, baseUrl!);
            }
        }

        /// <summary>
        /// True if the token id is on the platform revocation list, so its signature-valid
        /// licence can be reported Invalid (tokens can be revoked after issuance).
        /// </summary>
        public bool IsRevoked(string? tokenIdentifier) => _revocations.IsRevoked(tokenIdentifier);

        public void SyncInBackground(Action? onRevocationsChanged = null)
        {
            // Without a client, sync is skipped for good and only the stored revocation list is
            // used.
            if (_client == null || DateTime.UtcNow - _lastSyncUtc < SyncInterval)
                return;

            // The timestamp is set before the sync starts, so a failed sync is not retried for an
            // hour and overlapping calls do not start a second run.
            _lastSyncUtc = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await _revocations.Sync(_client))
                    {
                        RLog.Info("Licence platform: revocation list updated.");
                        onRevocationsChanged?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, since this runs unobserved in the background and
                    // an exception here would otherwise be lost.
                    RLog.Warning(ex, "Licence platform: revocation sync failed.");
                }
            });
        }

        private static string? ReadConfiguredBaseUrl(string configPath)
        {
            if (!File.Exists(configPath))
                return null;

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(configPath));
                // A present but null baseUrl counts as empty and disables the platform, unlike a
                // file that cannot be parsed, which falls back to the default.
                return document.RootElement.TryGetProperty("baseUrl", out var value) ? value.GetString() ?? "" : "";
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Licence platform: could not read LicencePlatform.json.");
                return null;
            }
        }
    }
}
