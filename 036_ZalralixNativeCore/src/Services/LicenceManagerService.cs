/*
 * Keeps the licence tokens saved in a JSON store in the settings directory and turns each one into
 * a LicenceInfo for display. Each token is validated offline, then checked against the platform's
 * revocation list. Display names come from embedded name maps, and older licences for the same
 * target and device are flagged as redundant. Import reads plain files or zip archives, validates
 * every token and adds only the valid ones to the store. Listing starts a throttled background
 * revocation sync, and LicencesChanged is raised after imports, removals and revocation updates so
 * callers can reload.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.IO.Compression;
using Zalralix.Services;
using Zalralix.NativeCore.Licensing;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Licensing;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services
{
    /// <summary>
    /// Desktop licence management. Tokens are validated offline against the key provider
    /// <see cref="ZalralixLicenceKeyProvider"/>.
    /// </summary>
    public class LicenceManagerService : ILicenceManagerService
    {
        /// <summary>
        /// This list only filters zip entries; a file that is not a zip is parsed whatever its
        /// extension.
        /// </summary>
        private static readonly string[] LicenceFileExtensions = { ".txt", ".json", ".jwt", ".lic", ".key" };

        private readonly LicenceTokenStore _store;
        private readonly LicencePlatformBridge _platform;
        /// <summary>
        /// The same validator checks tokens at import and checks them again on every load, so a
        /// stored token that later expires is reported Expired.
        /// </summary>
        private readonly LicenceValidator _validator = new(new ZalralixLicenceKeyProvider());
        /// <summary>
        /// Each map is loaded from an embedded resource on the first name lookup that needs it; if
        /// loading fails, the map is empty.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, string>> _moduleNames = new(() => LoadNameMap("moduleNames.json"));
        private readonly Lazy<IReadOnlyDictionary<string, string>> _featureNames = new(() => LoadNameMap("featureNames.json"));

        public LicenceManagerService()
        {
            // The token store and the platform bridge share this directory.
            var settingsDirectory = Path.Combine(Constants.ApplicationConfigPath, "Settings");
            _store = new LicenceTokenStore(Path.Combine(settingsDirectory, "LicenceTokens.json"));
            _platform = new LicencePlatformBridge(settingsDirectory);
        }

        public bool IsAvailable => true;
        public string StorePath => _store.FilePath;

        public event EventHandler? LicencesChanged;

        public Task<IReadOnlyList<LicenceInfo>> GetLicences()
        {
            // The sync callback runs on a thread-pool thread, so LicencesChanged handlers can be
            // called off the caller's thread.
            _platform.SyncInBackground(onRevocationsChanged: () => LicencesChanged?.Invoke(this, EventArgs.Empty));

            var licences = _store.Load().Select(Decode).ToList();
            // This runs after every token is decoded because it compares each licence against the
            // whole list.
            MarkRedundant(licences);
            return Task.FromResult<IReadOnlyList<LicenceInfo>>(licences);
        }

        public async Task<LicenceImportResult> ImportFiles(IReadOnlyList<string> filePaths)
        {
            // Example: a file holding two valid tokens, one of them already stored, plus one bad
            // token gives imported 1, duplicates 1, rejected 1.
            int imported = 0, duplicates = 0, rejected = 0;
            var errors = new List<string>();

            foreach (var filePath in filePaths)
            {
                IReadOnlyList<string> tokens;
                try
                {
                    // If one file cannot be read, its error is recorded and the loop moves on to
                    // the remaining files.
                    tokens = await ReadTokens(filePath);
                }
                catch (Exception ex)
                {
                    RLog.Warning(ex, "Could not read licence file {File}", filePath);
                    errors.Add($"{Path.GetFileName(filePath)}: {ex.Message}");
                    continue;
                }

                if (tokens.Count == 0)
                {
                    errors.Add($"{Path.GetFileName(filePath)}: no licence tokens found");
                    continue;
                }

                foreach (var token in tokens)
                {
                    // Only the status matters here, and the revocation list is not consulted, so a
                    // revoked token can still be imported and then shows as Invalid when decoded.
                    var status = _validator.Validate(token, out _);
                    if (status != TokenStatus.Valid)
                    {
                        rejected++;
                        errors.Add($"{Path.GetFileName(filePath)}: {Describe(status)}");
                        continue;
                    }

                    // Tokens are added one at a time so that each gets its own count; any return
                    // of zero or less is counted as a duplicate.
                    if (_store.Add(new[] { token }) > 0) imported++; else duplicates++;
                }
            }

            // The event fires only if the store gained a token; importing only duplicates or
            // rejects raises nothing.
            if (imported > 0)
                LicencesChanged?.Invoke(this, EventArgs.Empty);

            return new LicenceImportResult(imported, duplicates, rejected, errors);
        }

        public Task RemoveLicence(string token)
        {
            // The comparison is exact and ordinal, so every stored copy of the token is removed.
            // The event is raised even when nothing matched.
            _store.Save(_store.Load().Where(stored => !string.Equals(stored, token, StringComparison.Ordinal)).ToList());
            LicencesChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetHostId() => Task.FromResult(SystemHelper.GetUniqueHardwareId());

        private static async Task<IReadOnlyList<string>> ReadTokens(string filePath)
        {
            if (!Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return LicenceTokenStore.Parse(await File.ReadAllTextAsync(filePath));

            // Gather the tokens from every entry that has a licence file extension.
            var tokens = new List<string>();
            using var archive = ZipFile.OpenRead(filePath);
            foreach (var entry in archive.Entries)
            {
                // The extension check is case-insensitive, so "LICENCE.JWT" qualifies; directory
                // entries have an empty name and are skipped.
                if (!LicenceFileExtensions.Contains(Path.GetExtension(entry.Name), StringComparer.OrdinalIgnoreCase))
                    continue;

                using var reader = new System.IO.StreamReader(entry.Open());
                tokens.AddRange(LicenceTokenStore.Parse(await reader.ReadToEndAsync()));
            }
            return tokens;
        }

        private LicenceInfo Decode(string token)
        {
            var status = _validator.Validate(token, out var validatedClaims);
            // If validation yields no claims, the claims are read without validation so expired or
            // badly signed tokens still show their details. If even that returns null, an empty
            // list is used.
            var claims = validatedClaims.Count > 0 ? validatedClaims : _validator.ReadClaims(token) ?? Array.Empty<Claim>();

            // A missing or unrecognised TokenType is treated as a module licence.
            var isFeature = string.Equals(Get(claims, "TokenType") ?? "", "Feature", StringComparison.OrdinalIgnoreCase);
            var targetId = isFeature ? Get(claims, "FeatureID") : Get(claims, "ModuleID");

            // The token id can be revoked platform-side after issuance: a token that verifies
            // cryptographically but appears on the platform revocation list is reported Invalid.
            if (status == TokenStatus.Valid && _platform.IsRevoked(Get(claims, "TokenIdentifier")))
                status = TokenStatus.Invalid;

            return new LicenceInfo(
                Token: token,
                Name: ResolveName(isFeature, targetId, Get(claims, "Module_Name")),
                Type: isFeature ? "Feature" : "Module",
                TargetId: targetId,
                TokenIdentifier: Get(claims, "TokenIdentifier"),
                ValidUntil: ReadExpiry(claims),
                Status: status,
                IsRedundant: false,
                SerialNumber: Get(claims, "DeviceSn"),
                HardwareId: Get(claims, "DeviceID"),
                HostId: Get(claims, "HostID"),
                LicenseeCompany: Get(claims, "LicenseeCompany"),
                LicenseeUser: Get(claims, "LicenseeUser"));
        }

        /// <summary>
        /// The same target licensed to the same device with a later expiry supersedes every
        /// earlier token. Marks the older ones as redundant.
        /// </summary>
        private static void MarkRedundant(List<LicenceInfo> licences)
        {
            // Every licence is compared with every other. Null fields count as equal, so two
            // licences with no serial number can match. With a null ValidUntil the lifted ">" is
            // false, so a licence without an expiry is never superseded and never supersedes.
            // Status is not checked, so a later expiry marks the older licence redundant even if
            // the newer one is revoked.
            for (var i = 0; i < licences.Count; i++)
            {
                var licence = licences[i];
                var superseded = licences.Any(other =>
                    other.TargetId == licence.TargetId &&
                    other.SerialNumber == licence.SerialNumber &&
                    other.HardwareId == licence.HardwareId &&
                    other.HostId == licence.HostId &&
                    other.ValidUntil > licence.ValidUntil);

                if (superseded)
                    licences[i] = licence with { IsRedundant = true };
            }
        }

        private string ResolveName(bool isFeature, string? targetId, string? moduleNameClaim)
        {
            // The lookup order is the mapped name for the target id, then the Module_Name claim,
            // then the raw id, then "Unknown".
            if (targetId != null && (isFeature ? _featureNames.Value : _moduleNames.Value).TryGetValue(targetId, out var mapped))
                return mapped;
            if (!string.IsNullOrWhiteSpace(moduleNameClaim))
                return moduleNameClaim!;
            return targetId ?? "Unknown";
        }

        private static string Describe(TokenStatus status) => status switch
        {
            TokenStatus.Expired => "licence is expired",
            TokenStatus.InvalidSignature => "invalid signature",
            TokenStatus.InvalidTokenVersion or TokenStatus.TooOldTokenVersion or TokenStatus.TooNewTokenVersion => "unsupported licence version",
            _ => "not a valid licence"
        };

        private static DateTimeOffset? ReadExpiry(IReadOnlyList<Claim> claims)
        {
            var exp = claims.FirstOrDefault(claim => claim.Type == "exp")?.Value;
            // exp is read as Unix seconds, so 1700000000 maps to a UTC instant. Text that is not
            // numeric gives null, and FromUnixTimeSeconds throws if the value is outside the range
            // DateTimeOffset supports.
            return long.TryParse(exp, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }

        private static string? Get(IReadOnlyList<Claim> claims, string type)
            => claims.FirstOrDefault(claim => claim.Type == type)?.Value;

        private static IReadOnlyDictionary<string, string> LoadNameMap(string fileName)
        {
            try
            {
                using var stream = typeof(LicenceManagerService).Assembly
                    .GetManifestResourceStream("Zalralix.NativeCore.Licensing." + fileName);
                if (stream == null)
                    return new Dictionary<string, string>();

                using var reader = new System.IO.StreamReader(stream);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd()) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Could not load licence name map {File}", fileName);
                return new Dictionary<string, string>();
            }
        }
    }
}
