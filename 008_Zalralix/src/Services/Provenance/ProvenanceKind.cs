namespace Zalralix.Services.Provenance;

/// <summary>
/// Whether data was imported or captured.
/// </summary>
public enum ProvenanceKind
{
    Import,
    Capture
}
