namespace Jalsavo.Vault.PdfReporting.Model;

/// <summary>A headline measurement: label on top, value + unit rendered large beneath.</summary>
public record PdfMetricValue(string Label, string Value, string Unit = "");
