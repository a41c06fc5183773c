using System.ComponentModel;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// Shows a view: a child window, a section of a window or a tab. A measurement table opens in its own
/// window — Target table with a BundleId — because a window only has the components of its own
/// workspace.
/// </summary>
/// <remarks>
/// Agents must use the target names of list_navigation_targets, never guess them.
/// </remarks>
[Intent("navigate", "Navigate", Access = IntentAccess.Read, History = IntentHistory.Push)]
[Description("Shows a view: a window, a section of a window or a tab.")]
public sealed record Navigate(
    [property: Description("Name of the navigation target, as listed by list_navigation_targets.")] string Target,
    [property: Description("Target-specific value, e.g. the section or tab name.")] string Value = null,
    [property: Description("Measurement bundle (table) id, for targets that open a table.")] string BundleId = null,
    [property: Description("Measurement id, for targets that show one measurement.")] string MeasurementId = null) : IIntent;
