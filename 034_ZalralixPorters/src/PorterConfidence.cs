namespace Zalralix.Porters;

/// <summary>How sure a photo classifier is.</summary>
public enum PorterConfidence
{
    /// <summary>No classification; lowest precedence.</summary>
    None,
    /// <summary>A guess.</summary>
    Possible,
    /// <summary>A near-certain match.</summary>
    Certain
}
