namespace Zalralix.Services;

/// <summary>
/// One item of harvest progress reported by the Hub.
/// </summary>
public abstract record HubHarvestEvent(long Id);
