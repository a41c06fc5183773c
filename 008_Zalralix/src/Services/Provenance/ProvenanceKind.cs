namespace Zalralix.Services.Provenance;

/// <summary>
/// Whether data was imported or captured.
/// </summary>
public enum ProvenanceKind
{
    Import,
    Capture,

    /// <summary>Written by the user (or an agent for them), neither imported nor captured.</summary>
    Author
}
