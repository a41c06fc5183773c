namespace Jalsavo.Vault.PdfReporting.Model;

/// <summary>Generic label/value pair, used for metadata and grid cells.</summary>
public record PdfKeyValue(string Label, string Value);
