namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// Lightweight template descriptor (no body content — for listing).
/// </summary>
public record PdfTemplateInfo(string Id, string Name, bool IsBuiltIn);
