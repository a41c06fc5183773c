namespace Zalralix.Porters;

/// <summary>
/// How Zalralix should show a result the porter contributes to.
/// </summary>
public enum PorterDisplay
{
    /// <summary>Shown in the normal properties view.</summary>
    Normal,
    /// <summary>Shown only in the technical properties view.</summary>
    Technical,
    /// <summary>Stored but never rendered.</summary>
    Hidden
}
