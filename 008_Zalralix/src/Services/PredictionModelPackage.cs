/*
 * Stores a Metadata record as indented JSON under one fixed entry name inside a zip package and
 * reads it back. Write swaps out any earlier entry, so repeated writes keep a single copy. TryRead
 * turns a missing entry, or any failure while opening or parsing, into null.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>Reads/writes Ω's metadata inside the model package zip under a namespaced path.</summary>
public static class PredictionModelPackage
{
    public const string EntryName = "zalralix/model.json";

    public static void Write(string zipPath, Metadata metadata)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        // CreateEntry does not replace an entry with the same name, so the old one is deleted
        // first to avoid two copies.
        archive.GetEntry(EntryName)?.Delete();
        var entry = archive.CreateEntry(EntryName);
        using var gzipStream = new System.IO.StreamWriter(entry.Open());
        gzipStream.Write(JsonConvert.SerializeObject(metadata, Formatting.Indented));
    }

    /// <summary>Returns null when no Ω metadata exists or the package cannot be read.</summary>
    public static Metadata? TryRead(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var entry = archive.GetEntry(EntryName);
            if (entry == null) return default;
            using var gzipStream = new System.IO.StreamReader(entry.Open());
            var metadata = JsonConvert.DeserializeObject<Metadata>(gzipStream.ReadToEnd());
            return metadata;
        } catch
        {
            return null;
        }
    }

    public sealed class Metadata
    {
        public string Name { get; set; } = "";
        public string ImageSourceId { get; set; } = "";
        /// <summary>
        /// These initializers keep the values non-null when the stored JSON leaves a property out.
        /// </summary>
        public List<PredictionModelSourceRecipe> SourceRecipes { get; set; } = new();
    }
}
