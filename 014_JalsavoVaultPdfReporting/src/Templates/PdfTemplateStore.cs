/*
 * Keeps PDF report designs as zip packages in one folder, each file named by its design id, and
 * lists, loads, saves, deletes, imports and exports them. Every read goes through ReadAsync, which
 * deserializes template.json and loads all other non-empty entries as assets. Every write goes
 * through WriteAsync, which builds the zip under a temporary name and then moves it over the
 * target. The id "default" is answered from PdfDefaultTemplate; SaveAsync refuses it and
 * DeleteAsync ignores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// The user's PDF-report designs, one package file per design in a folder: a zip holding
/// <c>template.json</c> and the design's asset files by name. The built-in design (id "default")
/// is always listed and never stored.
/// </summary>
public sealed class PdfTemplateStore
{
    public const string Extension = ".zip";
    private const string TemplateEntry = "template.json";
    private readonly string _folder;

    public PdfTemplateStore(string folder) => _folder = folder;

    /// <summary>
    /// The id is 32 hex digits without dashes, so PathOf uses it unchanged as the file name.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    public async Task<IReadOnlyList<PdfTemplateInfo>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The listed id and name come from each package's template.json, not from its file name. A
        // file that fails to read makes the whole listing throw.
        var list = new List<PdfTemplateInfo> { new("default", PdfDefaultTemplate.Name, true) };
        if (!Directory.Exists(_folder)) return list;
        foreach (var file in Directory.GetFiles(_folder, "*" + Extension).Order())
        {
            var package = await ReadAsync(file, cancellationToken);
            list.Add(new PdfTemplateInfo(package.Template.Id, package.Template.Name, false));
        }
        return list;
    }

    public Task<PdfTemplatePackage> LoadAsync(string id, CancellationToken cancellationToken = default) =>
        id == "default" ? Task.FromResult(PdfDefaultTemplate.CreatePackage()) : ReadAsync(PathOf(id), cancellationToken);

    public async Task SaveAsync(PdfTemplatePackage package, CancellationToken cancellationToken = default)
    {
        if (package.Template.Id == "default")
            throw new InvalidOperationException("The built-in template cannot be changed.");
        Directory.CreateDirectory(_folder);
        await WriteAsync(package, PathOf(package.Template.Id), cancellationToken);
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // Deleting the built-in design, or an id with no file, does nothing and still completes.
        if (id != "default" && File.Exists(PathOf(id))) File.Delete(PathOf(id));
        return Task.CompletedTask;
    }

    /// <summary>Stores a package file as a new design and returns it.</summary>
    public async Task<PdfTemplatePackage> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        var package = await ReadAsync(path, cancellationToken);
        package = package with { Template = package.Template with { Id = NewId() } };
        await SaveAsync(package, cancellationToken);
        return package;
    }

    /// <summary>
    /// Loads through LoadAsync, so the built-in design can be exported too. The target path may lie
    /// outside the folder.
    /// </summary>
    public async Task ExportAsync(string id, string path, CancellationToken cancellationToken = default) =>
        await WriteAsync(await LoadAsync(id, cancellationToken), path, cancellationToken);

    /// <summary>
    /// Path.GetFileName drops any directory part of the id, so "sub/x" maps to x.zip inside the
    /// folder.
    /// </summary>
    private string PathOf(string id) => Path.Combine(_folder, Path.GetFileName(id) + Extension);

    private static async Task<PdfTemplatePackage> ReadAsync(string path, CancellationToken cancellationToken)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry(TemplateEntry) ?? throw new InvalidDataException($"{path} holds no {TemplateEntry}.");
        PdfTemplate template;
        await using (var stream = entry.Open())
            template = await JsonSerializer.DeserializeAsync<PdfTemplate>(stream, cancellationToken: cancellationToken)
                       ?? throw new InvalidDataException($"{path}: {TemplateEntry} is empty.");
        var package = new PdfTemplatePackage { Template = template };
        // Zero-length entries, such as folder entries, are skipped. Each asset is keyed by its
        // full path inside the zip.
        foreach (var asset in zip.Entries.Where(e => e.FullName != TemplateEntry && e.Length > 0))
        {
            using var memory = new MemoryStream();
            await using (var stream = asset.Open())
                await stream.CopyToAsync(memory, cancellationToken);
            package.Assets[asset.FullName] = memory.ToArray();
        }
        return package;
    }

    private static async Task WriteAsync(PdfTemplatePackage package, string path, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        // The archive is disposed before the move, so its central directory has been written.
        // File.Move with overwrite then replaces any older package.
        await using (var file = File.Create(temporary))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            await using (var stream = zip.CreateEntry(TemplateEntry).Open())
                await JsonSerializer.SerializeAsync(stream, package.Template, cancellationToken: cancellationToken);
            foreach (var (name, data) in package.Assets)
            {
                await using var stream = zip.CreateEntry(name).Open();
                await stream.WriteAsync(data, cancellationToken);
            }
        }
        File.Move(temporary, path, true);
    }
}
