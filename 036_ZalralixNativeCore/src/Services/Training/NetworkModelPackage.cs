using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// An image-model package that carries its own network: one entry holds the network's
/// serialisation and another its description, so a package missing either is refused.
/// </summary>
public static class NetworkModelPackage
{
    public const string NetworkEntry     = "zalralix/network.onnx";
    public const string DescriptionEntry = "zalralix/network.json";

    /// <summary>
    /// The network's serialisation is stored rather than deflated: it is dense floating-point
    /// weights that barely compress.
    ///
    /// A package that already carries a network has both entries replaced.
    /// </summary>
    public static void Write(string zipPath, OnnxNetworkDescription description, byte[] network)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        // Old entries are deleted before new ones are created, because a zip can hold two entries
        // with the same name.
        archive.GetEntry(NetworkEntry)?.Delete();
        archive.GetEntry(DescriptionEntry)?.Delete();

        using (var stream = archive.CreateEntry(NetworkEntry, CompressionLevel.NoCompression).Open())
            stream.Write(network);
        // The writer is disposed before the archive, as declared after it, so the description is
        // flushed before the archive is closed.
        using var metadata = new StreamWriter(archive.CreateEntry(DescriptionEntry).Open());
        metadata.Write(JsonConvert.SerializeObject(description, Formatting.Indented));
    }

    public static OnnxNetworkDescription? TryReadDescription(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            return ReadDescription(archive);
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Returns only a package whose description and network are both present - a consumer that
    /// asked for the bundled network and got a description alone could never classify.
    /// </summary>
    public static Contents? TryRead(string zipPath)
    {
        ZipArchive archive;
        try { archive = ZipFile.OpenRead(zipPath); }
        catch (InvalidDataException) { return null; }

        using (archive)
        {
            var description = ReadDescription(archive);
            if (description is null) return null;

            var entry = archive.GetEntry(NetworkEntry);
            if (entry is null) return null;

            using var stream = entry.Open();
            // The entry's length presets the buffer's capacity; the copy still reads the whole
            // stream.
            using var bytes = new MemoryStream((int)entry.Length);
            stream.CopyTo(bytes);
            return new Contents(description, bytes.ToArray());
        }
    }

    static OnnxNetworkDescription? ReadDescription(ZipArchive archive)
    {
        var entry = archive.GetEntry(DescriptionEntry);
        if (entry is null) return null;

        using var reader = new StreamReader(entry.Open());
        return JsonConvert.DeserializeObject<OnnxNetworkDescription>(reader.ReadToEnd());
    }

    public sealed record Contents(OnnxNetworkDescription Description, byte[] Network);
}
