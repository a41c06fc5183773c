using System.Buffers.Binary;
using System.Text;

namespace Jalsavo.Sdk.Devices.Business.Helpers;

public static partial class PngEncoder
{
    /// <summary>
    /// Writes one chunk: big-endian data length, the four-letter type, the data and the CRC of
    /// type and data.
    /// </summary>
    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> number = stackalloc byte[4];
        var typeBytes = Encoding.ASCII.GetBytes(type);

        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        output.Write(typeBytes);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeBytes, data));
        output.Write(number);
    }
}
