/*
 * Holds the settings passed to the exporter's byte-array export. Language is required,
 * IncludeFiles defaults to false and CompressionLevel defaults to None, and every property is
 * init-only.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Porter.Business;

public record RaeBinaryExportOptions
{
    public RaeBinaryExportOptions()
    {
    }

    /// <summary>
    /// Copies all three settings; SetsRequiredMembers marks Language as satisfied.
    /// </summary>
    [SetsRequiredMembers]
    protected RaeBinaryExportOptions(RaeBinaryExportOptions original)
    {
        Language = original.Language;
        IncludeFiles = original.IncludeFiles;
        CompressionLevel = original.CompressionLevel;
    }

    public required string Language { get; init; }
    public bool IncludeFiles { get; init; }
    public ExportCompressionLevel CompressionLevel { get; init; }
}
