using Zalralix.Analysis;

namespace Zalralix.Services.Analysis;

/// <summary>One built-in analysis extension, with the state the table editor manages for it: available (licensed), enabled (kept against the database), active (written into the measurement bundle)
/// and its configuration document.</summary>
public sealed record ExtensionTableState( IAnalysisExtension Extension, bool IsAvailable, bool IsEnabled, bool IsActive, bool IsSwitched, bool IsApplicable, string? MissingDependency, ExtensionConfiguration? Configuration = null )
{
    /// <summary>True when this extension's metrics will appear in the view's table.</summary>
    public bool IsRunning => IsAvailable && IsEnabled && IsActive && MissingDependency is null;
}
