/*
 * Searches the marketplace by type, query and page, gets item details by slug, acquires free
 * content and installs items. It also tracks entitlement state per content identifier, refreshed
 * on demand or in the background.
 */
namespace Zalralix.Services.Marketplace;

public interface IMarketplaceService
{
    bool IsAvailable { get; }
    event Action? EntitlementsChanged;
    /// <summary>
    /// Search and GetDetail can both return null.
    /// </summary>
    Task<MarketplaceCatalogPage?> Search(string type, string query, int page, CancellationToken cancellationToken = default);
    Task<MarketplaceItemDetail?> GetDetail(string slug, CancellationToken cancellationToken = default);
    Task<string> AcquireFree(string contentId, CancellationToken cancellationToken = default);
    Task<string> Install(MarketplaceItem item, CancellationToken cancellationToken = default);
    MarketplaceEntitlementState GetEntitlementState(string contentId);
    Task RefreshEntitlements(CancellationToken cancellationToken = default);
    void SyncInBackground();
    string GetPortalUrl(string slug);
}
