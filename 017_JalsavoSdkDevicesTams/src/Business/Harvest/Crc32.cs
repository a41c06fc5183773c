namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
///     CRC32 (IEEE 802.3) — byte-for-byte compatible with .NET's
///     <c>System.IO.Hashing.Crc32</c> (zlib polynomial 0xEDB88320,
///     init 0xFFFFFFFF, final XOR 0xFFFFFFFF). Implemented locally so the SDK
///     needs no extra package dependency; matched against test_bed pipeline
///     vectors (e.g. empty -> 00000000, "123456789" -> cbf43926).
/// </summary>
public static class Crc32 {

    private static readonly uint[] Table = BuildTable();

    /// <summary>
    ///     Incrementally update a running CRC with a chunk of bytes. Chain calls
    ///     across chunks (starting from 0) and the result equals a one-shot
    ///     computation over the whole stream.
    /// </summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data) {
        // The running value is kept inverted between calls, so a caller starting from 0 gets the
        // standard 0xFFFFFFFF initial register.
        var value = ~crc;
        foreach (var b in data) {
            // Table-driven, reflected form: the low byte of the register is XORed with the input
            // byte to pick an entry, then the register shifts right by 8.
            value = Table[(value ^ b) & 0xFF] ^ (value >> 8);
        }

        // Inverting again applies the final XOR, so the returned value can be passed straight back
        // into the next Append.
        return ~value;
    }

    /// <summary>
    ///     Render a CRC as the lower-case 8-hex-digit string stored in the
    ///     completion markers and DHR reports.
    /// </summary>
    public static string ToHex(uint crc) => crc.ToString("x8");

    /// <summary>Compute the CRC32 of a file by streaming it in large chunks.</summary>
    public static async Task<uint> ComputeFileAsync(string path, CancellationToken cancellationToken = default) {
        // A 1 MiB buffer (1 << 20 = 1,048,576 bytes) keeps the number of reads low on large files.
        const int bufferSize = 1 << 20;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true);
        return await ComputeStreamAsync(stream, cancellationToken);
    }

    /// <summary>Compute the CRC32 of the remaining bytes of a stream from its current position.</summary>
    public static async Task<uint> ComputeStreamAsync(Stream stream, CancellationToken cancellationToken = default) {
        // Reading continues until ReadAsync returns 0; a stream already at its end gives a CRC of
        // 0.
        var buffer = new byte[1 << 20];
        uint crc = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0) {
            crc = Append(crc, buffer.AsSpan(0, read));
        }

        return crc;
    }

    private static uint[] BuildTable() {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++) {
            uint x = i;
            for (var k = 0; k < 8; k++) {
                // Each of the eight steps shifts one bit out; when that bit is 1, the reflected
                // polynomial is XORed in.
                x = (x & 1) != 0
                    ? 0xEDB88320 ^ (x >> 1)
                    : x >> 1;
            }

            table[i] = x;
        }

        return table;
    }

}
