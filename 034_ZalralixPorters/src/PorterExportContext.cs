using System.Globalization;
using System.Text;

namespace Zalralix.Porters;

/// <summary>
/// What <see cref="PorterJobExporter.Export"/> writes to: an output stream, a culture, a cancellation
/// token and a list of warnings.
/// </summary>
public sealed class PorterExportContext
{
    private readonly List<string> _warnings = [];

    public PorterExportContext(Stream output, CancellationToken cancellationToken = default)
    {
        Output = output;
        CancellationToken = cancellationToken;
    }

    /// <summary>Invariant culture unless set otherwise.</summary>
    public CultureInfo Culture { get; init; } = CultureInfo.InvariantCulture;

    public Stream Output { get; }

    public CancellationToken CancellationToken { get; }

    public IReadOnlyList<string> Warnings => _warnings;

    public void Warn(string message) => _warnings.Add(message);

    public void WriteText(string text, bool byteOrderMark = false)
    {
        // The flag only affects GetPreamble here; GetBytes never writes a BOM.
        var encoding = new UTF8Encoding(byteOrderMark);
        if (byteOrderMark)
        {
            // Written on every call that asks for it, so only the first call for a stream should
            // pass true, or a BOM ends up mid-file.
            var preamble = encoding.GetPreamble();
            Output.Write(preamble, 0, preamble.Length);
        }
        var bytes = encoding.GetBytes(text);
        Output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Writes at the stream's current position; the context never flushes or disposes the output.
    /// </summary>
    public void WriteBytes(byte[] bytes) => Output.Write(bytes, 0, bytes.Length);
}
