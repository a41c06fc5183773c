using System.Globalization;
using System.Text;
using Logger = Jalsavo.SeltaVex.Logger.RLog;
using Jalsavo.Sdk.Devices.Glossmeters.Business.DTOs;

namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>
/// Reassembles the glossmeter's ASCII line-based measurement block. The device streams the frame
/// in notification chunks; <c>\r</c> is stripped and the block is delimited by <c>SOF</c> … <c>EOF</c>,
/// with lines containing <c>=</c> for scalar values and <c>D-20</c>/<c>D+20</c> lines for the gonio
/// points. Lines may be split across notifications, which the parser reassembles.
/// </summary>
public sealed class GlossmeterProtocolParser
{
    private readonly List<string> _lineBuffer = new();
    private bool _mergeWithPreviousLine;
    private string _pendingWhitespace = string.Empty;
    private bool _skipMeasurement;
    private DateTimeOffset? _lastChunkAt;

    /// <summary>Raised when a chunk arrives without a <c>SOF</c> marker — the SOF/EOF option is not activated on the device.</summary>
    public event EventHandler? SofEofOptionNotActivated;

    /// <summary>Raised when frames arrive without an <c>ID</c> — the ID option is not activated on the device.</summary>
    public event EventHandler? IdOptionNotActivated;

    /// <summary>Feeds one notification chunk and returns zero or more completed <see cref="GlossmeterFrame"/> instances (with the timestamp of the packet that completed the frame).</summary>
    public IReadOnlyList<GlossmeterFrame> Accept(byte[] data)
    {
        // Frames take their timestamp from when the completing chunk arrived, not from the device.
        var now = DateTimeOffset.UtcNow;

        // If the last chunk arrived too long ago, discard any half-frame so stale reports can't get mixed into the next one.
        if (_lastChunkAt is { } lastChunkAt && (now - lastChunkAt) > GlossmeterConstants.FrameResetTimeout)
        {
            _skipMeasurement = false;
            _lineBuffer.Clear();
            _mergeWithPreviousLine = false;
        }

        _lastChunkAt = now;

        // Carriage returns are removed so CRLF and LF line endings split the same way.
        var text = Encoding.UTF8.GetString(data).Replace("\r", string.Empty);
        if (text.Length == 0)
        {
            return Array.Empty<GlossmeterFrame>();
        }

        // A split helps decide if a line continues on the next chunk.
        var endsWithNewLine = text[^1] == '\n';
        // A leading newline means the previous chunk's last line was complete, so no merge.
        var beginsWithNewLine = text[0] == '\n';

        var lines = text.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        if (lines.Count == 0)
        {
            // A chunk of only newlines still ends the pending line.
            if (endsWithNewLine)
            {
                _mergeWithPreviousLine = false;
            }

            return Array.Empty<GlossmeterFrame>();
        }

        // Drop anything before an SOF marker, unless we already have a partial frame to extend
        // (the notification was split mid-frame and the missing SOF was already consumed).
        if (_lineBuffer.Count == 0 && lines[0] != "SOF")
        {
            // SOF must appear as its own trimmed line.
            var sofIndex = lines.IndexOf("SOF");
            if (sofIndex < 0)
            {
                if (!_skipMeasurement)
                {
                    // The warning and event fire once per run of chunks without SOF, not on every
                    // chunk.
                    _skipMeasurement = true;
                    Logger.Warning("Glossmeter: SOF/EOF option not activated on device.");
                    SofEofOptionNotActivated?.Invoke(this, EventArgs.Empty);
                }

                return Array.Empty<GlossmeterFrame>();
            }

            // Lines before SOF are discarded, but SOF itself is kept.
            lines = lines.Skip(sofIndex).ToList();
        }

        _skipMeasurement = false;

        // Merge a split line onto the last buffered one when appropriate.
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (index == 0
                && _mergeWithPreviousLine
                && _lineBuffer.Count > 0
                && !beginsWithNewLine)
            {
                // Joined with only the whitespace that ended the previous chunk, e.g. "GLOSS6" then "0=12.3" gives "GLOSS60=12.3".
                _lineBuffer[^1] += _pendingWhitespace + line;
            }
            else
            {
                _lineBuffer.Add(line);
            }
        }

        // A chunk not ending in a newline leaves its last line open for the next chunk.
        _mergeWithPreviousLine = !endsWithNewLine;
        // Trailing whitespace trimmed from the open line is kept so the merge restores it.
        var openLine = text[(text.LastIndexOf('\n') + 1)..];
        _pendingWhitespace = openLine[openLine.TrimEnd().Length..];

        // A frame completes only when EOF is the last buffered line; anything after EOF in the
        // same chunk keeps it incomplete.
        if (_lineBuffer.Count == 0 || _lineBuffer[^1] != "EOF")
        {
            return Array.Empty<GlossmeterFrame>();
        }

        var content = _lineBuffer.Where(line => line != "SOF" && line != "EOF").ToList();
        // Buffer cleared before validation so a rejected frame never carries over.
        _lineBuffer.Clear();

        // The first content line must hold '=', treated as a sign the ID option is on; otherwise
        // the whole frame is dropped.
        if (content.Count == 0 || !content[0].Contains('='))
        {
            Logger.Warning("Glossmeter: ID option not activated on device.");
            IdOptionNotActivated?.Invoke(this, EventArgs.Empty);
            return Array.Empty<GlossmeterFrame>();
        }

        var frame = BuildFrame(content, now);
        return frame is null ? Array.Empty<GlossmeterFrame>() : new[] { frame };
    }

    private static GlossmeterFrame? BuildFrame(List<string> lines, DateTimeOffset timestamp)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var gonioPoints = new List<GonioPoint>();
        string? serialNumber = null;

        foreach (var line in lines)
        {
            var separator = line.IndexOf('=');
            // Lines with '=' first or last, or none, are skipped.
            if (separator <= 0 || separator >= line.Length - 1)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length == 0 || value.Length == 0)
            {
                continue;
            }

            if (string.Equals(key, "Serial No.", StringComparison.Ordinal))
            {
                // The serial goes to SerialNumber and is not also stored as a value.
                serialNumber = value;
            }
            else if (key.StartsWith("D-", StringComparison.Ordinal) || key.StartsWith("D+", StringComparison.Ordinal))
            {
                // e.g. "D-20" / "D+20" → 20 + offset for a gonio sample.
                if (double.TryParse(key.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var sample))
                {
                    // The sign stays in the offset: "D-20" gives angle 0 and "D+20" gives 40.
                    gonioPoints.Add(new GonioPoint(20 + offset, sample));
                }
            }
            else
            {
                // A repeated key keeps the last value in the frame.
                values[key] = value;
            }
        }

        if (values.Count == 0 && gonioPoints.Count == 0 && serialNumber is null)
        {
            // A block with no usable lines produces no frame.
            return null;
        }

        return new GlossmeterFrame
        {
            SerialNumber = serialNumber,
            Timestamp = timestamp,
            Values = values,
            GonioPoints = gonioPoints,
        };
    }
}
