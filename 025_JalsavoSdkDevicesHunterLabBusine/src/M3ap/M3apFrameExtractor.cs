using System.Globalization;
using System.Text;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// Cuts M3AP frames out of a receive stream delivered in arbitrary chunks.
/// </summary>
/// <remarks>
/// The port hands over whatever it happens to have buffered, so a frame can arrive
/// split across reads. The extractor keeps the unconsumed tail and returns only the
/// frames that are complete. Garbage between frames is skipped and counted rather
/// than treated as an error.
/// </remarks>
internal sealed class M3apFrameExtractor
{
    /// <summary>
    /// SOH, three length digits, one message digit and four checksum digits: 1 + 3 + 1 + 4 = 9.
    /// </summary>
    private const int SohOverhead = 9;
    /// <summary>
    /// ENQ, three error-code digits and one message digit; an optional four-digit trailer is
    /// handled separately.
    /// </summary>
    private const int EnqLength = 5;

    private readonly StringBuilder _buffer = new();

    public int DiscardedCharacters { get; private set; }

    public int ChecksumErrors { get; private set; }

    public IReadOnlyList<M3apFrame> Append(string chunk)
    {
        _buffer.Append(chunk);
        var frames = new List<M3apFrame>();
        // Loop until TryExtract reports an incomplete frame or an empty buffer. A true result with
        // a null frame means something was skipped, so scanning continues.
        while (TryExtract(out var frame))
        {
            if (frame is not null)
                frames.Add(frame);
        }
        return frames;
    }

    /// <summary>
    /// Attempts to cut one frame off the front of the buffer. Returns false when the
    /// buffer holds a frame that is still incomplete.
    /// </summary>
    private bool TryExtract(out M3apFrame? frame)
    {
        frame = null;
        var start = IndexOfStart();
        if (start < 0)
        {
            // No frame start anywhere, so the whole buffer is garbage and is dropped.
            Discard(_buffer.Length);
            return false;
        }

        // Leading garbage is removed so the frame start sits at index 0 for the indexed checks
        // below.
        Discard(start);

        switch (_buffer[0])
        {
            case M3apFrame.Soh:
                // Wait for the fixed header and checksum before reading the length field.
                if (_buffer.Length < SohOverhead)
                    return false;
                if (!TryParseHex(1, 3, out var length) || !char.IsAsciiDigit(_buffer[4]))
                {
                    // Dropping only the start character lets the next scan find a real frame start
                    // inside what looked like this one.
                    Discard(1);
                    return true;
                }

                var total = SohOverhead + length;
                // A frame whose declared length is not fully buffered yet stays in place until
                // more data arrives.
                if (_buffer.Length < total)
                    return false;

                var text = _buffer.ToString(0, total);
                // The received checksum is compared case-insensitively, while Checksum renders
                // uppercase.
                if (!string.Equals(text[^4..], M3apFrame.Checksum(text.AsSpan(0, total - 4)), StringComparison.OrdinalIgnoreCase))
                {
                    // A corrupt frame is dropped.
                    ChecksumErrors++;
                    // Only SOH is dropped, not the whole declared length, because a corrupt length
                    // could otherwise swallow following frames.
                    Discard(1);
                    return true;
                }

                frame = new M3apFrame(M3apFrame.Soh, text[4] - '0', text.Substring(5, length));
                _buffer.Remove(0, total);
                return true;

            case M3apFrame.Enq:
                if (_buffer.Length < EnqLength)
                    return false;
                if (!TryParseHex(1, 3, out var errorCode) || !char.IsAsciiDigit(_buffer[4]))
                {
                    Discard(1);
                    return true;
                }

                var consumed = EnqLength;
                // The four-digit trailer is consumed only when it is already buffered and is valid
                // hex. If it arrives later, it is skipped as garbage on a later call.
                if (_buffer.Length >= EnqLength + 4 && TryParseHex(5, 4, out _))
                    consumed += 4;

                // ENQ frames carry no payload; the error code travels in the frame itself.
                frame = new M3apFrame(M3apFrame.Enq, _buffer[4] - '0', string.Empty, errorCode);
                _buffer.Remove(0, consumed);
                return true;

            default:
                // STX opens an error payload that runs to the next ETX. The ETX and a
                // four-digit checksum may not have arrived yet.
                var terminator = IndexOf(M3apFrame.Etx, 1);
                // The frame start stays at the front until ETX arrives.
                if (terminator < 0)
                    return false;

                var end = terminator + 1;
                if (_buffer.Length >= end + 4 && TryParseHex(end, 4, out _))
                    end += 4;
                // STX error payloads yield no frame; they are counted as discarded characters.
                Discard(end);
                return true;
        }
    }

    private int IndexOfStart()
    {
        for (var i = 0; i < _buffer.Length; i++)
        {
            switch (_buffer[i])
            {
                case M3apFrame.Soh:
                case M3apFrame.Stx:
                case M3apFrame.Enq:
                    return i;
            }
        }
        return -1;
    }

    private int IndexOf(char character, int from)
    {
        for (var i = from; i < _buffer.Length; i++)
        {
            if (_buffer[i] == character)
                return i;
        }
        return -1;
    }

    private bool TryParseHex(int offset, int length, out int value) =>
        int.TryParse(_buffer.ToString(offset, length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);

    private void Discard(int count)
    {
        if (count <= 0)
            return;
        DiscardedCharacters += count;
        _buffer.Remove(0, count);
    }
}
