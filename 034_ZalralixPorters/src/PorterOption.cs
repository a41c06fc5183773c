namespace Zalralix.Porters;

/// <summary>One option a Porter offers before its <see cref="PorterTableExporter.Export"/> runs, so the format-specific
/// behaviour (decimal places, what to do with per-reading duplicates, ...) stays in the Porter where the format
/// knowledge is, and the UI / headless caller simply asks the Porter for what to offer.</summary>
public sealed record PorterOption(string Key, string Label, PorterOptionKind Kind, string? Default = null,
    IReadOnlyList<string>? Choices = null, string? Description = null);
