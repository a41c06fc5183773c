namespace Zalralix.Services.Marketplace;

/// <summary>One entry of the marketplace catalogue, as its API lists it.</summary>
public record MarketplaceItem
{
    public string Id { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string? Summary { get; init; }
    public string? Publisher { get; init; }
    public string? Version { get; init; }
    public decimal? Price { get; init; }
    public int DownloadCount { get; init; }
    public string? Currency { get; init; }
    public bool IsFree => Price is null or 0;
}

/// <summary>One entry with its full description.</summary>
public sealed record MarketplaceItemDetail : MarketplaceItem
{
    public string? Description { get; init; }
    public string? LicenceFeatureId { get; init; }
}

/// <summary>One page of a catalogue search.</summary>
public sealed record MarketplaceCatalogPage
{
    public IReadOnlyList<MarketplaceItem> Items { get; init; } = [];
    public int Page { get; init; }
    public int TotalPages { get; init; }
    public int TotalItems { get; init; }
}
