/*
 * Declares an exporter that writes a TabularReport into a caller-supplied stream using
 * format-specific options, and exposes its file extension.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Vault.TabularExport.Model;

namespace Jalsavo.Vault.TabularExport;

public interface ITabularExporter<in TOptions>
{
    string FileExtension { get; }

    Task ExportAsync(
        TabularReport report,
        Stream target,
        TOptions options,
        CancellationToken cancellationToken = default);
}
