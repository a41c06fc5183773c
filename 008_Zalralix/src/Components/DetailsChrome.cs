namespace Zalralix.Components;

/// <summary>
/// Which control surface the <see cref="DetailsLayout"/> renders around its mode-independent tabs.
/// <see cref="Tabs"/> is the classic segmented button row; <see cref="Sidebar"/> swaps it for a vertical
/// sidebar nav with vivid icons (MetrView 3 style).
/// </summary>
public enum DetailsChrome
{
    /// <summary>
    /// Default value, so an unset DetailsChrome renders the segmented button row.
    /// </summary>
    Tabs,
    Sidebar
}
