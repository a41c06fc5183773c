/*
 * Decodes one CBOR data item from a stream into plain .NET values: doubles or longs for numbers,
 * byte arrays, strings, lists, string-keyed dictionaries, bools and null. Read hands the first
 * byte to ReadItem, which splits it into major type and additional information and recurses
 * through arrays, maps and tags. Every read goes through ReadByte or ReadBytes, so a stream that
 * ends early ends in an EndOfStreamException. Tagged items and some simple values are rebuilt as
 * CBORObjects and passed to CborHelper. No state is kept between calls, and the stream is left
 * just after the item.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using PeterO.Cbor;
using PeterO.Numbers;

namespace Jalsavo.AppearanceElements.Porters.Base.CBOR;

/// <summary>
/// Reads one CBOR data item from a stream and stops at the end of the item; the stream need not be seekable.
/// Numbers are read as doubles or whole numbers; tagged items and simple values are converted with
/// <see cref="CborHelper"/>.
/// </summary>
public static class CborStreamReader
{
    /// <summary>
    /// Below this, a length is not checked against the data left.
    /// </summary>
    private const long LengthCheckThreshold = 1 << 20;

    public static object? Read(Stream stream)
    {
        return ReadItem(stream);
    }

    private static object? ReadItem(Stream stream)
    {
        return ReadItem(stream, ReadByte(stream));
    }

    private static object? ReadItem(Stream stream, int initial)
    {
        // Arrays, maps and tags recurse through here, so deeply nested input throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // The top three bits give the major type and the low five the additional information. For
        // example, 0x83 is type 4 with info 3, which is a three-item array.
        var type = initial >> 5;
        var info = initial & 0x1f;
        switch (type)
        {
            case 0:
                return Number(ReadArgument(stream, info));
            case 1:
                return NegativeNumber(ReadArgument(stream, info));
            case 2:
                // Info 31 marks an indefinite-length string made of chunks and ended by a break
                // byte. Otherwise the length follows the initial byte.
                return info == 31 ? ReadIndefiniteBytes(stream) : ReadBytes(stream, ReadLength(stream, info));
            case 3:
                return info == 31
                    ? ReadIndefiniteText(stream)
                    : Encoding.UTF8.GetString(ReadBytes(stream, ReadLength(stream, info)));
            case 4:
                return ReadArray(stream, info);
            case 5:
                return ReadMap(stream, info);
            case 6:
                return ReadTagged(stream, ReadArgument(stream, info));
            // Major type 7 holds simple values, floats and the 0xff break byte. A break reached
            // here is outside an indefinite container, so ReadSimple throws.
            default:
                return ReadSimple(stream, info);
        }
    }

    private static object? Number(ulong value)
    {
        // A value that converts exactly is returned as a double, so 5 gives 5.0. 9007199254740993
        // rounds to 9007199254740992, fails the round trip and is returned as a long. Values near
        // ulong.MaxValue round up to 2^64, which the cast cannot hold, so the bound is tested
        // first. Those values, like any value above long.MaxValue, are returned as the rounded
        // double.
        var d = (double)value;
        if (d < 18446744073709551616.0 && (ulong)d == value)
        {
            return d;
        }
        return value > long.MaxValue ? d : (long)value;
    }

    private static object? NegativeNumber(ulong value)
    {
        // CBOR stores a negative integer as -1 - n. An n past long.MaxValue can only be held as a
        // double; otherwise the exact-double rule applies, so n = 0 gives -1.0.
        if (value > long.MaxValue)
        {
            return -1 - (double)value;
        }
        var i = -1L - (long)value;
        var d = (double)i;
        return d >= -9223372036854775808.0 && d < 9223372036854775808.0 && (long)d == i ? d : i;
    }

    private static List<object?> ReadArray(Stream stream, int info)
    {
        var list = new List<object?>();
        if (info == 31)
        {
            // The byte read to test for a break is the first byte of the next element, so it is
            // passed on rather than read again.
            while (!AtBreak(stream, out var first))
            {
                list.Add(ReadItem(stream, first));
            }
        }
        else
        {
            var length = ReadLength(stream, info);
            // The count is capped at int.MaxValue but is not compared with the data left, so a
            // short stream stops the loop with an EndOfStreamException.
            for (long i = 0; i < length; i++)
            {
                list.Add(ReadItem(stream));
            }
        }
        return list;
    }

    private static Dictionary<string, object?> ReadMap(Stream stream, int info)
    {
        var map = new Dictionary<string, object?>();
        if (info == 31)
        {
            while (!AtBreak(stream, out var first))
            {
                var key = KeyText(ReadItem(stream, first));
                // A repeated key overwrites the earlier value instead of throwing.
                map[key] = ReadItem(stream);
            }
        }
        else
        {
            var length = ReadLength(stream, info);
            for (long i = 0; i < length; i++)
            {
                var key = KeyText(ReadItem(stream));
                map[key] = ReadItem(stream);
            }
        }
        return map;
    }

    private static string KeyText(object? key)
    {
        return key as string ?? throw new InvalidDataException("CBOR map key is not a text string.");
    }

    private static object? ReadTagged(Stream stream, ulong tag)
    {
        // The inner item is decoded first, rebuilt as a CBORObject by ToCbor and wrapped with the
        // tag before conversion.
        return CborHelper.ConvertToDictionary(
            CBORObject.FromObjectAndTag(ToCbor(ReadItem(stream))!, EInteger.FromUInt64(tag)));
    }

    private static CBORObject? ToCbor(object? value)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        switch (value)
        {
            case null:
                return CBORObject.Null;
            case byte[] bytes:
                return CBORObject.FromObject(bytes);
            case string text:
                return CBORObject.FromObject(text);
            case double d:
                // Whole doubles within ±2^53 are turned back into integers, which undoes the
                // double form that Number gives them: 5.0 becomes integer 5. A float such as 2.0
                // in the input also becomes integer 2.
                return d == Math.Floor(d) && Math.Abs(d) <= 9007199254740992.0
                    ? CBORObject.FromObject((long)d)
                    : CBORObject.FromObject(d);
            case long l:
                return CBORObject.FromObject(l);
            case bool b:
                return CBORObject.FromObject(b);
            case List<object?> list:
                return CBORObject.FromObject(list.Select(ToCbor).ToList());
            case Dictionary<string, object?> map:
                return CBORObject.FromObject(map.ToDictionary(entry => entry.Key, entry => ToCbor(entry.Value)));
            default:
                return CBORObject.FromObject(value);
        }
    }

    private static object? ReadSimple(Stream stream, int info)
    {
        switch (info)
        {
            case 20:
                return false;
            case 21:
                return true;
            // 22 (null) and 23 (undefined) both give null.
            case 22 or 23:
                return null;
            case 24:
                return SimpleValue(ReadByte(stream));
            case 25:
                // Half and single floats are widened to double, the form used for the other
                // numbers.
                return (double)BinaryPrimitives.ReadHalfBigEndian(ReadBytes(stream, 2));
            case 26:
                return (double)BinaryPrimitives.ReadSingleBigEndian(ReadBytes(stream, 4));
            case 27:
                return BinaryPrimitives.ReadDoubleBigEndian(ReadBytes(stream, 8));
            default:
                if (info < 20)
                {
                    return SimpleValue(info);
                }
                // Values 28 to 30 are reserved. 31 is a break that appears outside an indefinite
                // container.
                throw new InvalidDataException($"Unexpected CBOR simple value {info}.");
        }
    }

    private static object? SimpleValue(int value)
    {
        return CborHelper.ConvertToDictionary(CBORObject.FromSimpleValue(value));
    }

    private static byte[] ReadIndefiniteBytes(Stream stream)
    {
        using var buffer = new MemoryStream();
        while (!AtBreak(stream, out var first))
        {
            // Each chunk must be a definite-length byte string, so a nested indefinite chunk or a
            // chunk of another type is rejected. Chunks are joined in order.
            if (first >> 5 != 2 || (first & 0x1f) == 31)
            {
                throw new InvalidDataException("Chunk of an indefinite CBOR byte string is not a byte string.");
            }
            buffer.Write(ReadBytes(stream, ReadLength(stream, first & 0x1f)));
        }
        return buffer.ToArray();
    }

    private static string ReadIndefiniteText(Stream stream)
    {
        var text = new StringBuilder();
        while (!AtBreak(stream, out var first))
        {
            if (first >> 5 != 3 || (first & 0x1f) == 31)
            {
                throw new InvalidDataException("Chunk of an indefinite CBOR text string is not a text string.");
            }
            text.Append(Encoding.UTF8.GetString(ReadBytes(stream, ReadLength(stream, first & 0x1f))));
        }
        return text.ToString();
    }

    private static bool AtBreak(Stream stream, out int first)
    {
        // 0xff is the break byte that ends an indefinite-length item. Any other byte is returned
        // in first for the caller to decode.
        first = ReadByte(stream);
        return first == 0xff;
    }

    private static long ReadLength(Stream stream, int info)
    {
        var value = ReadArgument(stream, info);
        // Lengths size byte arrays and lists, so anything above int.MaxValue is rejected.
        if (value > int.MaxValue)
        {
            throw new InvalidDataException($"CBOR item of {value} bytes is too large.");
        }
        return (long)value;
    }

    private static ulong ReadArgument(Stream stream, int info)
    {
        // Info below 24 is the value itself. 24 to 27 mean the value follows in 1, 2, 4 or 8
        // big-endian bytes. 28 to 31 throw, so info 31 on an integer or a tag is an error.
        return info switch
        {
            < 24 => (ulong)info,
            24 => (ulong)ReadByte(stream),
            25 => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(stream, 2)),
            26 => BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(stream, 4)),
            27 => BinaryPrimitives.ReadUInt64BigEndian(ReadBytes(stream, 8)),
            _ => throw new InvalidDataException($"Unexpected CBOR additional information {info}."),
        };
    }

    private static byte[] ReadBytes(Stream stream, long length)
    {
        // Above 1 MiB (1,048,576 bytes), a seekable stream lets the claimed length be compared
        // with the bytes left before anything is allocated.
        if (length > LengthCheckThreshold && stream.CanSeek && length > stream.Length - stream.Position)
        {
            throw new InvalidDataException($"CBOR byte string of {length} bytes is longer than the data left.");
        }
        if (length <= LengthCheckThreshold || stream.CanSeek)
        {
            var bytes = new byte[length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        // A large length on a non-seekable stream cannot be checked, so it is read in 1 MiB chunks
        // and memory grows only as data arrives. A short stream throws from ReadExactly. For
        // example, 3 MiB takes three full reads.
        using var buffer = new MemoryStream();
        var chunk = new byte[LengthCheckThreshold];
        for (var left = length; left > 0;)
        {
            var count = (int)Math.Min(left, chunk.Length);
            stream.ReadExactly(chunk, 0, count);
            buffer.Write(chunk, 0, count);
            left -= count;
        }
        return buffer.ToArray();
    }

    private static int ReadByte(Stream stream)
    {
        var value = stream.ReadByte();
        // Stream.ReadByte returns -1 at the end of the stream.
        if (value != -1)
        {
            return value;
        }
        throw new EndOfStreamException("CBOR data ends early.");
    }
}
