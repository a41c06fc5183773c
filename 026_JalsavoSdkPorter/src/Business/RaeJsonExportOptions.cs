/*
 * Holds the settings for the exporter's JSON-string export. It mirrors the binary options but has
 * no compression level, and IncludeFiles defaults to false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Porter.Business;

public record RaeJsonExportOptions
{
    public RaeJsonExportOptions()
    {
    }

    /// <summary>
    /// Copies both settings; SetsRequiredMembers marks Language as satisfied.
    /// </summary>
    [SetsRequiredMembers]
    protected RaeJsonExportOptions(RaeJsonExportOptions original)
    {
        Language = original.Language;
        IncludeFiles = original.IncludeFiles;
    }

    public required string Language { get; init; }
    public bool IncludeFiles { get; init; }
}
