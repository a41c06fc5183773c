using System.Globalization;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// One frame of the M3AP protocol spoken by ColorFlex family instruments.
/// </summary>
/// <remarks>
/// <para>
/// Command and response frames start with SOH, followed by a three-digit hexadecimal
/// length, a one-digit message number, the payload and a four-digit hexadecimal checksum.
/// </para>
/// <para>
/// Error frames start either with ENQ, three hexadecimal digits of error code and a
/// one-digit message number, or with STX and run to the next ETX. Either kind may be
/// followed by four hexadecimal digits.
/// </para>
/// <para>
/// The checksum is the low sixteen bits of the sum of the low bytes of the frame text
/// from SOH through the payload. It is rendered as four uppercase hexadecimal digits.
/// </para>
/// </remarks>
internal sealed record M3apFrame(char Class, int MessageNumber, string Payload, int ErrorCode = 0)
{
    /// <summary>
    /// Control characters that delimit frames; the extractor recognises SOH, STX and ENQ as frame
    /// starts and ETX as the end of an STX error payload.
    /// </summary>
    public const char Soh = '\x01';
    public const char Stx = '\x02';
    public const char Etx = '\x03';
    public const char Enq = '\x05';

    /// <summary>
    /// True for an error frame, which carries ENQ rather than SOH.
    /// </summary>
    public bool IsEnq => Class == Enq;

    /// <summary>
    /// Builds an outbound command frame with its length field and checksum.
    /// </summary>
    public static string Encode(string payload, int messageNumber)
    {
        // The length field is three hex digits, so 0xFFF (4095) is the largest payload it can
        // express.
        if (payload.Length > 0x0FFF)
            throw new ArgumentException("An M3AP payload holds at most 4095 characters.", nameof(payload));
        // The message number is a single digit in the frame.
        if (messageNumber < 1 || messageNumber > 7)
            throw new ArgumentOutOfRangeException(nameof(messageNumber), messageNumber, "M3AP message numbers run from 1 to 7.");

        // Example: payload "H" with message number 1 gives SOH, "001", "1", "H"; the checksum is
        // then appended to this body.
        var body = string.Concat(
            Soh,
            payload.Length.ToString("X3", CultureInfo.InvariantCulture),
            messageNumber.ToString(CultureInfo.InvariantCulture),
            payload);
        // The checksum covers SOH, length, message number and payload, but not itself.
        return body + Checksum(body.AsSpan());
    }

    /// <summary>
    /// Sum of the low bytes of the characters of <paramref name="text"/>, folded to sixteen bits.
    /// </summary>
    public static string Checksum(ReadOnlySpan<char> text)
    {
        // An int cannot overflow here: 4104 characters at most 255 each stays far below its range.
        var sum = 0;
        foreach (var c in text)
            sum += c & 0xFF;
        // Only the low sixteen bits are kept, so a sum of 0x1_2345 is sent as "2345".
        return (sum & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture);
    }
}
