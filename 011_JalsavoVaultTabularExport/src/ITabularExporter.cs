using Jalsavo.Vault.TabularExport.Model;

namespace Jalsavo.Vault.TabularExport;

/// <summary>Writes a <see cref="TabularReport"/> into a file format.</summary>
/// <typeparam name="TOptions">Options specific to the file format.</typeparam>
public interface ITabularExporter<TOptions> {
    /// <summary>File extension the exporter produces, without the leading dot.</summary>
    string FileExtension { get; }

    /// <summary>
    /// Writes the report to target without closing it; may throw OperationCanceledException when
    /// cancelled.
    /// </summary>
    Task ExportAsync(TabularReport report, Stream target, TOptions options, CancellationToken cancellationToken = default);
}
