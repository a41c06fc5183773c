/*
 * Stands in for the marketplace when no portal is present. IsAvailable is false, searches and
 * detail lookups return null, and acquire and install return a fixed message. Entitlement state is
 * always None. Refresh, sync and the portal URL do nothing or return empty.
 */
using System.Threading;
using System.Threading.Tasks;
using Zalralix.Porters;

namespace Zalralix.Services.Marketplace;

/// <summary>Default when the portal assembly is absent — the menu entry disables itself.</summary>
public class NoOpMarketplaceService : IMarketplaceService
{
    public bool IsAvailable => false;
    /// <summary>
    /// The accessors are empty, so handlers are never stored and the event never fires.
    /// </summary>
    public event System.Action? EntitlementsChanged { add { } remove { } }
    public Task<MarketplaceCatalogPage?> Search(string type, string query, int page, CancellationToken cancellationToken = default) => Task.FromResult<MarketplaceCatalogPage?>(null);
    public Task<MarketplaceItemDetail?> GetDetail(string slug, CancellationToken cancellationToken = default) => Task.FromResult<MarketplaceItemDetail?>(null);
    /// <summary>
    /// The result is a message string rather than null, the same one that Install returns.
    /// </summary>
    public Task<string?> AcquireFree(string contentId, CancellationToken cancellationToken = default) => Task.FromResult<string?>("Marketplace is not available");
    public Task<string?> Install(MarketplaceItem item, CancellationToken cancellationToken = default) => Task.FromResult<string?>("Marketplace is not available");
    public MarketplaceEntitlementState GetEntitlementState(string contentId) => MarketplaceEntitlementState.None;
    public Task RefreshEntitlements(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void SyncInBackground() { }
    public string GetPortalUrl(string slug) => "";
}
