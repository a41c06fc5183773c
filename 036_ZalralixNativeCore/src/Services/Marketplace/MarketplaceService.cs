/*
 * Wraps an optional marketplace client for searching, acquiring and installing content, and keeps
 * a local entitlement store in step with the signed-in account. The constructor reads
 * Marketplace.json to decide whether a client exists at all. Without one, every public call
 * returns null, "unavailable" or an empty string instead of throwing. Install downloads into a
 * private temp folder, hands the file to the service that matches the item type, and deletes the
 * folder afterwards. Entitlements are refreshed after a free acquisition, on sign-in, and by a
 * background sync throttled to once an hour.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.Marketplace;
using LogService = Jalsavo.SeltaVex.Logger.RLog;
using Jalsavo.Vault.PdfReporting.Templates;

namespace Zalralix.NativeCore.Services.Marketplace;

/// <summary>
/// Marketplace client plus signed-account entitlement handling.
/// </summary>
public sealed class MarketplaceService : IMarketplaceService, IDisposable
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromHours(1);

    private readonly IUserAccountService _userAccount;
    private readonly IPredictionService _predictionService;
    private readonly IImageRecipeService _recipeService;
    private readonly ISchemaService _schemaService;
    private readonly PdfTemplateStore _templateStore;
    private readonly MarketplaceClient? _client;
    private readonly MarketplaceEntitlementStore _entitlements;
    /// <summary>
    /// Starting at MinValue makes the first SyncInBackground call pass the interval check.
    /// </summary>
    private DateTime _lastSyncUtc = DateTime.MinValue;

    public MarketplaceService(IUserAccountService userAccount, IPredictionService predictionService, IImageRecipeService recipeService,
        ISchemaService schemaService, PdfTemplateStore templateStore)
    {
        _userAccount = userAccount;
        _predictionService = predictionService;
        _recipeService = recipeService;
        _schemaService = schemaService;
        _templateStore = templateStore;

        var settingsDirectory = Path.Combine(Constants.ApplicationConfigPath, "Settings");
        _entitlements = new MarketplaceEntitlementStore(Path.Combine(settingsDirectory, "MarketplaceEntitlements.json"));
        // No config file gives the default endpoint; a config with an empty baseUrl gives no client.
        var baseUrl = ReadConfiguredBaseUrl(Path.Combine(settingsDirectory, "Marketplace.json")) ?? MarketplaceClient.DefaultBaseUrl;
        if (!string.IsNullOrWhiteSpace(baseUrl))
            _client = new MarketplaceClient(baseUrl, async cancellationToken => _userAccount.IsSignedIn ? await _userAccount.GetAccessTokenAsync(cancellationToken) : null);
        // Dispose removes this handler; otherwise the account service would keep raising events on
        // a disposed instance.
        _userAccount.StateChanged += OnAccountStateChanged;
    }

    public bool IsAvailable => _client != null;
    public event Action? EntitlementsChanged;

    public Task<MarketplaceCatalogPage?> Search(string type, string query, int page, CancellationToken cancellationToken = default)
        => _client != null ? _client.Search(type, query, page, cancellationToken) : Task.FromResult<MarketplaceCatalogPage?>(null);

    public Task<MarketplaceItemDetail?> GetDetail(string slug, CancellationToken cancellationToken = default)
        => _client != null ? _client.GetDetail(slug, cancellationToken) : Task.FromResult<MarketplaceItemDetail?>(null);

    public async Task<string?> AcquireFree(string contentId, CancellationToken cancellationToken = default)
    {
        if (_client == null)
            return "unavailable";
        var error = await _client.AcquireFree(contentId, cancellationToken);
        if (error == null)
            await RefreshEntitlements(cancellationToken);
        return error;
    }

    public async Task<string?> Install(MarketplaceItem item, CancellationToken cancellationToken = default)
    {
        if (_client == null)
            return "unavailable";

        // A GUID folder ("N" format, 32 hex digits) per install keeps parallel installs apart and
        // lets the finally block delete the whole folder.
        var working = Path.Combine(Path.GetTempPath(), "zalralix-marketplace", Guid.NewGuid().ToString("N"));
        try
        {
            var filePath = await _client.DownloadLatest(item.Id, working, cancellationToken);
            if (filePath is null)
                return "download_failed";

            switch (item.Type)
            {
                case "ai_model":
                    // TryRead runs off the caller's thread and may return null; the item name and
                    // "Img0001" then stand in for the missing name and image source.
                    var metadata = await Task.Run(() => PredictionModelPackage.TryRead(filePath), cancellationToken);
                    await _predictionService.ImportModel(
                        filePath,
                        string.IsNullOrWhiteSpace(metadata?.Name) ? item.Name : metadata!.Name,
                        string.IsNullOrEmpty(metadata?.ImageSourceId) ? "Img0001" : metadata!.ImageSourceId,
                        metadata?.SourceRecipes);
                    break;

                case "image_recipe":
                    var recipe = ImageLabRecipeCodec.ImportJson(await File.ReadAllTextAsync(filePath, cancellationToken));
                    if (recipe is null)
                        return "invalid_content";
                    recipe.Name = string.IsNullOrWhiteSpace(recipe.Name) ? item.Name : recipe.Name;
                    await _recipeService.SaveRecipe(recipe);
                    break;

                case "pdf_template":
                    await _templateStore.ImportAsync(filePath, cancellationToken);
                    break;

                case "device_schema":
                    var schema = Jalsavo.DataVault.Entities.Business.Schemas.DeviceSchemaSerializer.Deserialize(
                        await File.ReadAllTextAsync(filePath, cancellationToken));
                    if (schema is null)
                        return "invalid_content";
                    // Clearing the identifier and the built-in flag keeps the imported schema from
                    // carrying over the source's identity or built-in status.
                    schema.Identifier = null;
                    schema.IsBuiltIn = false;
                    if (string.IsNullOrEmpty(schema.Name))
                        schema.Name = item.Name;
                    await _schemaService.CreateSchema(schema);
                    break;

                // Unknown item types count as invalid content rather than being silently skipped.
                default:
                    return "invalid_content";
            }
            return null;
        }
        catch (Exception ex)
        {
            // Any failure in download or import becomes the returned message, so callers get null
            // on success and a code or message otherwise.
            LogService.Warning(ex, "Marketplace install of {Name} failed", item.Name);
            return ex.Message;
        }
        finally
        {
            try
            {
                if (Directory.Exists(working))
                    Directory.Delete(working, recursive: true);
            }
            catch { }
        }
    }

    public MarketplaceEntitlementState GetEntitlementState(string contentId) => _entitlements.GetState(contentId);

    public async Task RefreshEntitlements(CancellationToken cancellationToken = default)
    {
        if (_client == null || !_userAccount.IsSignedIn)
            return;

        // Keys are merged, tokens fully replaced, and revocations fetched only since the last
        // revocation sync. A null result at any step leaves that part of the store untouched.
        var keys = await _client.FetchEntitlementKeys(cancellationToken);
        if (keys != null)
            _entitlements.MergeKeys(keys);

        var tokens = await _client.FetchEntitlementTokens(cancellationToken);
        if (tokens != null)
            _entitlements.ReplaceTokens(tokens);

        var revoked = await _client.FetchRevocations(_entitlements.LastRevocationSync, cancellationToken);
        // The revocation sync mark is stamped with the local clock at merge time, which becomes
        // the starting point of the next fetch.
        if (revoked != null)
            _entitlements.MergeRevocations(revoked, DateTimeOffset.UtcNow);

        // Only token or revocation results raise the event; a key-only update changes nothing
        // visible to listeners.
        if (tokens != null || revoked != null)
            EntitlementsChanged?.Invoke();
    }

    public void SyncInBackground()
    {
        if (_client == null || !_userAccount.IsSignedIn || DateTime.UtcNow - _lastSyncUtc < SyncInterval)
            return;
        // The timestamp is set before the task starts, so calls within the hour queue no duplicate
        // sync. A failed sync also waits the full interval.
        _lastSyncUtc = DateTime.UtcNow;
        // Fire-and-forget: errors are logged inside the task because nothing awaits it.
        _ = Task.Run(async () =>
        {
            try { await RefreshEntitlements(); }
            catch (Exception ex) { LogService.Warning(ex, "Marketplace entitlement sync failed"); }
        });
    }

    /// <summary>
    /// For example, slug "a b" gives BaseUrl + "/contents/a%20b"; with no client the result is "".
    /// </summary>
    public string GetPortalUrl(string slug) => _client != null ? _client.BaseUrl + "/contents/" + Uri.EscapeDataString(slug) : "";

    private void OnAccountStateChanged()
    {
        if (_userAccount.IsSignedIn)
        {
            // Resetting the stamp lets a sign-in bypass the hourly throttle and sync at once.
            _lastSyncUtc = DateTime.MinValue;
            SyncInBackground();
        }
    }
    private static string? ReadConfiguredBaseUrl(string configPath)
    {
        if (!File.Exists(configPath)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            // A missing or null baseUrl yields "", which the constructor treats as "no client";
            // only null means "use the default endpoint".
            return doc.RootElement.TryGetProperty("baseUrl", out var el) ? el.GetString() ?? "" : "";
        }
        catch (Exception ex)
        {
            LogService.Warning(ex, "Marketplace: could not read Marketplace.json.");
            // Unreadable or malformed JSON returns null, so a broken config falls back to the
            // default endpoint rather than disabling the marketplace.
            return null;
        }
    }

    public void Dispose()
    {
        _userAccount.StateChanged -= OnAccountStateChanged;
        _client?.Dispose();
    }
}
