using System;
using System.Globalization;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// Steps through the text of an M3AP payload one field at a time.
///
/// <para>Fields are read in the order the instrument wrote them and sizes are checked against what is actually there, because the layout
/// of a response depends on its version and on the instrument's setup, and a clear failure is better than a value read from the wrong place.</para>
/// </summary>
internal sealed class M3apFieldReader(string payload, int position = 0)
{
    /// <summary>
    /// Starts at the given offset, so a payload can be read after a prefix parsed elsewhere.
    /// </summary>
    public int Position { get; private set; } = position;

    public bool HasMore => Position < payload.Length;

    public int Remaining => payload.Length - Position;

    public char ReadChar()
    {
        Ensure(1);
        return payload[Position++];
    }

    /// <summary>Reads a hexadecimal integer occupying a fixed number of nibbles.</summary>
    public int ReadInt(int nibbles = 4)
    {
        Ensure(nibbles);
        if (!int.TryParse(payload.AsSpan(Position, nibbles), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException($"'{payload.Substring(Position, nibbles)}' at position {Position} is not a {nibbles}-digit hex number.");
        }
        Position += nibbles;
        return value;
    }

    public float ReadFloat()
    {
        // Eight hex digits are the raw IEEE 754 single-precision bits, so "3F800000" reads as 1.0.
        Ensure(8);
        if (!uint.TryParse(payload.AsSpan(Position, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var bits))
        {
            throw new FormatException($"'{payload.Substring(Position, 8)}' at position {Position} is not a hex-encoded float.");
        }
        Position += 8;
        return BitConverter.UInt32BitsToSingle(bits);
    }

    public string ReadString()
    {
        // A string is a three-digit hex length followed by that many characters, so
        // "00AHELLOWORLD" reads "HELLOWORLD".
        var length = ReadInt(3);
        Ensure(length);
        var value = payload.Substring(Position, length);
        Position += length;
        return value;
    }

    /// <summary>Consumes a literal, which is how the layout of a response that has no explicit length is anchored.</summary>
    public void Expect(string literal)
    {
        Ensure(literal.Length);
        if (string.CompareOrdinal(payload, Position, literal, 0, literal.Length) != 0)
        {
            throw new FormatException($"Expected '{literal}' at position {Position}, found '{payload.Substring(Position, literal.Length)}'.");
        }
        Position += literal.Length;
    }

    private void Ensure(int count)
    {
        // A negative count is refused too, so a bad length can never move the position backwards.
        if (count < 0 || Position + count > payload.Length)
        {
            throw new FormatException($"The response ends after {payload.Length} characters; {count} more were expected at position {Position}.");
        }
    }
}
