namespace Zalralix.Services;

/// <summary>
/// Which measurements of a run keep their image.
/// </summary>
public static class HubRunImageModes
{
    /// <summary>
    /// String values, compared as given.
    /// </summary>
    public const string None = "none";
    public const string All = "all";
    public const string EveryNth = "everyNth";
}
