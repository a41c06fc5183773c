/*
 * Wraps GZip compression and decompression of whole byte arrays in memory. It maps the SDK's
 * export compression level onto System.IO.Compression levels, and any unlisted level falls back to
 * Optimal.
 */
using System.IO.Compression;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.AppearanceElements.Porters.Base;

public static class CompressionHelper
{
    public static async Task<byte[]> CompressGZip(byte[] data, ExportCompressionLevel compressionLevel)
    {
        var level = compressionLevel switch
        {
            ExportCompressionLevel.None => CompressionLevel.NoCompression,
            ExportCompressionLevel.Fastest => CompressionLevel.Fastest,
            ExportCompressionLevel.SmallestSize => CompressionLevel.SmallestSize,
            _ => CompressionLevel.Optimal,
        };

        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so that its final block and footer reach the
        // output. A closed MemoryStream still allows ToArray.
        await using (var gzip = new GZipStream(output, level))
        {
            await gzip.WriteAsync(data);
        }
        return output.ToArray();
    }

    public static async Task<byte[]> UncompressGZip(byte[] data)
    {
        using var input = new MemoryStream(data);
        await using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        await gzip.CopyToAsync(output);
        return output.ToArray();
    }
}
