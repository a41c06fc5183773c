/*
 * Four entitlement states for content; None is the zero default.
 */
namespace Zalralix.Services.Marketplace;

public enum MarketplaceEntitlementState
{
    None,
    Active,
    Expired,
    Revoked
}
