/*
 * Keeps marketplace entitlement tokens, pinned verification keys and revoked token ids in one JSON
 * file, and decides offline whether a content item is entitled. The document is loaded once in the
 * constructor. Each member reads or changes it under one lock, and every change rewrites the whole
 * file. Tokens are three-part RS256 strings. VerifyToken checks the signature with a key found by
 * the header's kid, then checks that the content_id claim matches. Keys must be merged before
 * ReplaceTokens, because a token whose kid cannot be resolved is rejected there. GetState combines
 * revocation, expiry and signature checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.Services.Marketplace;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services.Marketplace;

/// <summary>
/// Local cache of entitlement tokens, pinned key material and revocations, with
/// offline token verification.
/// </summary>
public sealed class MarketplaceEntitlementStore
{
    // Built-in public verification keys.
    private static readonly Dictionary<string, string> BuiltInPublicKeys = new();

    private readonly string _storePath;
    /// <summary>
    /// Assigned only at construction and then changed in place; every access holds _lock.
    /// </summary>
    private StoreDocument _document;
    private readonly object _lock = new();

    public MarketplaceEntitlementStore(string storePath)
    {
        _storePath = storePath;
        _document = Load();
    }

    public DateTimeOffset? LastRevocationSync
    {
        get { lock (_lock) return _document.LastRevocationSync; }
    }

    /// <summary>Entitlement state for one content item at the current moment.</summary>
    public MarketplaceEntitlementState GetState(string contentId)
    {
        lock (_lock)
        {
            // If several entries share a content id, only the first is considered.
            var entry = _document.Entitlements.FirstOrDefault(e => e.ContentId == contentId);
            if (entry == null)
                return MarketplaceEntitlementState.None;

            // Revocation is checked before expiry, so a token that is both revoked and expired
            // reports Revoked.
            if (_document.RevokedJtis.Contains(entry.Jti))
                return MarketplaceEntitlementState.Revoked;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The comparison is inclusive: with exp 1000 and now 1000 the state is Expired. A
            // token that no longer verifies, for example because its key cannot be resolved, also
            // reports Expired.
            if (now >= entry.ExpiresAtUnix || !VerifyToken(entry.Token, contentId))
                return MarketplaceEntitlementState.Expired;

            return MarketplaceEntitlementState.Active;
        }
    }

    /// <summary>Replaces the cached entitlement set with freshly verified tokens.</summary>
    public void ReplaceTokens(IEnumerable<MarketplaceEntitlementToken> tokens)
    {
        lock (_lock)
        {
            var entries = new List<StoredEntitlement>();
            foreach (var server in tokens)
            {
                var claims = ParseClaims(server.Token);
                // Tokens whose payload cannot be parsed, or whose content_id claim differs from
                // the server-declared ContentId, are dropped without logging.
                if (claims == null || claims.Value.contentId != server.ContentId)
                    continue;

                // Reject tokens that fail offline verification immediately.
                if (!VerifyToken(server.Token, server.ContentId))
                {
                    RLog.Warning("Marketplace: rejected entitlement token for {ContentId} (signature)", server.ContentId);
                    continue;
                }

                // Jti and expiry come from the token's own claims, not from separate server
                // fields.
                entries.Add(new StoredEntitlement
                {
                    ContentId = server.ContentId,
                    EntitlementId = server.EntitlementId,
                    Jti = claims.Value.jti,
                    Token = server.Token,
                    ExpiresAtUnix = claims.Value.exp
                });
            }

            // The set is replaced outright, so an empty input clears all entitlements; RevokedJtis
            // is left as is.
            _document.Entitlements = entries;
            Save();
        }
    }

    /// <summary>Merges pinned key material; resolved keys are immutable once observed.</summary>
    public void MergeKeys(Dictionary<string, string> keys)
    {
        lock (_lock)
        {
            var changed = false;
            foreach (var (kid, pem) in keys)
            {
                // The first PEM seen for a kid is kept, and a later, different PEM under the same
                // kid is ignored.
                if (!_document.PinnedKeys.ContainsKey(kid))
                {
                    _document.PinnedKeys[kid] = pem;
                    changed = true;
                }
            }

            // The file is written only when at least one new kid was added.
            if (changed) Save();
        }
    }

    /// <summary>
    /// Merges revoked token ids, keeping those that match locally held entitlements.
    /// Returns true when a locally held entitlement was newly revoked.
    /// </summary>
    public bool MergeRevocations(IEnumerable<string> jtis, DateTimeOffset syncedAt)
    {
        lock (_lock)
        {
            // Copies existing revocations with ordinal comparison so new ids can be detected with
            // Add.
            var before = _document.RevokedJtis.ToHashSet(StringComparer.Ordinal);
            var local = _document.Entitlements.Select(e => e.Jti).ToHashSet(StringComparer.Ordinal);

            var newRevocations = false;
            foreach (var jti in jtis)
            {
                // Add returns false for ids already known, so only a first sighting of a locally
                // held jti counts. With local {a,b}, known {a} and incoming [a,b,c], b makes the
                // result true.
                if (before.Add(jti) && local.Contains(jti))
                    newRevocations = true;
            }

            // Only ids of currently held entitlements are kept; in the example above the stored
            // list becomes [a,b] and c is forgotten.
            _document.RevokedJtis = before.Where(local.Contains).ToList();
            // The sync time is recorded and the file saved on every call, even when nothing
            // changed.
            _document.LastRevocationSync = syncedAt;
            Save();
            return newRevocations;
        }
    }

    /// <summary>RS256 + claim verification against the local pinned key store.</summary>
    private bool VerifyToken(string token, string expectedContentId)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                return false;

            using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
            // A missing "alg" makes GetProperty throw, which the catch turns into false; only
            // RS256 is accepted.
            if (header.RootElement.GetProperty("alg").GetString() != "RS256")
                return false;

            var kid = header.RootElement.TryGetProperty("kid", out var kidElement) ? kidElement.GetString() : null;
            if (kid == null || !TryGetKey(kid, out var pem))
                return false;

            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);

            // The signature covers the ASCII bytes of the first two segments exactly as received.
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!rsa.VerifyData(signingInput, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            var claims = ParseClaims(token);
            // Expiry is not checked here; GetState compares exp separately.
            return claims != null && claims.Value.contentId == expectedContentId;
        }
        catch (Exception ex)
        {
            RLog.Info("Marketplace token verification failed: {Message}", ex.Message);
            return false;
        }
    }

    private bool TryGetKey(string kid, out string pem)
    {
        // Built-in keys are checked first, so a pinned key with the same kid never overrides them.
        if (BuiltInPublicKeys.TryGetValue(kid, out pem!))
            return true;
        if (_document.PinnedKeys.TryGetValue(kid, out pem!))
            return true;
        pem = "";
        return false;
    }

    /// <summary>
    /// Any missing claim, wrong JSON type or bad encoding returns null through the catch; a JSON
    /// null content_id or jti becomes "".
    /// </summary>
    private static (string contentId, string jti, long exp)? ParseClaims(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                return null;
            using var doc = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            var root = doc.RootElement;
            return (
                root.GetProperty("content_id").GetString() ?? "",
                root.GetProperty("jti").GetString() ?? "",
                root.GetProperty("exp").GetInt64());
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url omits. A length of 6 gives (4 - 2) % 4 = 2 "="
        // characters, and a length of 8 gives none.
        var padding = (4 - normalized.Length % 4) % 4;
        return Convert.FromBase64String(normalized.PadRight(normalized.Length + padding, '='));
    }

    private StoreDocument Load()
    {
        try
        {
            // A missing file, or a file holding JSON null, gives an empty document; unreadable or
            // invalid content is logged and also starts empty.
            if (File.Exists(_storePath))
                return JsonSerializer.Deserialize<StoreDocument>(File.ReadAllText(_storePath)) ?? new StoreDocument();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Marketplace entitlement store could not be read; starting empty");
        }
        return new StoreDocument();
    }

    private void Save()
    {
        try
        {
            // Write failures are logged and swallowed, so the in-memory state can run ahead of
            // what is on disk.
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            File.WriteAllText(_storePath, JsonSerializer.Serialize(_document, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Marketplace entitlement store could not be written");
        }
    }

    /// <summary>
    /// JSON names are fixed by attributes, so the file format does not depend on the C# property
    /// names.
    /// </summary>
    private sealed class StoredEntitlement
    {
        [JsonPropertyName("contentId")] public string ContentId { get; set; } = "";
        [JsonPropertyName("entitlementId")] public string EntitlementId { get; set; } = "";
        [JsonPropertyName("jti")] public string Jti { get; set; } = "";
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("expiresAtUnix")] public long ExpiresAtUnix { get; set; }
    }

    private sealed class StoreDocument
    {
        [JsonPropertyName("entitlements")] public List<StoredEntitlement> Entitlements { get; set; } = new();
        [JsonPropertyName("pinnedKeys")] public Dictionary<string, string> PinnedKeys { get; set; } = new();
        [JsonPropertyName("revokedJtis")] public List<string> RevokedJtis { get; set; } = new();
        [JsonPropertyName("lastRevocationSync")] public DateTimeOffset? LastRevocationSync { get; set; }
    }
}
