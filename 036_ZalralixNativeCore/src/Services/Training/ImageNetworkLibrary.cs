using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// The image networks that have been imported and can be used under an analysis. Each network
/// is stored as a file named by its id in a folder under the configuration path, and listed in
/// a JSON index beside them.
/// </summary>
public sealed class ImageNetworkLibrary : IImageNetworkLibrary
{
    readonly string _folder;
    readonly string _indexPath;
    /// <summary>
    /// The lock guards the in-memory list and the index file; file writes for the network itself
    /// happen outside it.
    /// </summary>
    readonly Lock _lock = new();
    List<OnnxNetworkDescription> _networks;

    public ImageNetworkLibrary(string configBasePath)
    {
        _folder = Path.Combine(configBasePath, "ai-networks");
        _indexPath = Path.Combine(_folder, "ai-networks.json");
        _networks = ReadIndex();
    }

    public IReadOnlyList<OnnxNetworkDescription> Networks { get { using (_lock.EnterScope()) return [.. _networks]; } }
    public OnnxNetworkDescription? Find(string id) { using (_lock.EnterScope()) return _networks.FirstOrDefault(network => network.Id == id); }

    public string? PathOf(string id)
    {
        var path = FilePath(id);
        // An id counts as present only when both the index lists it and its file exists.
        return Find(id) is null || !File.Exists(path) ? null : path;
    }

    /// <summary>
    /// Returning a network that is already held is a success rather than a conflict: a library
    /// entry is identified by its network's bytes, so importing the same file twice is two
    /// requests for the same end.
    /// </summary>
    public async Task<OnnxNetworkDescription> Import(string filePath, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        var id = OnnxImageNetwork.IdOf(bytes);
        // An index entry whose file has gone is imported again rather than returned.
        if (Find(id) is { } existing && File.Exists(FilePath(id))) return existing;

        var name = TestedImageNetworks.For(id)?.Name ?? Path.GetFileNameWithoutExtension(filePath);
        // In the background so parsing a large graph does not block the caller.
        var description = await Task.Run(() => OnnxImageNetwork.Inspect(bytes, name, Path.GetFileName(filePath)), cancellationToken);

        Directory.CreateDirectory(_folder);
        var target = FilePath(id);
        var staging = target + ".tmp";
        // The bytes are written to a side file and then moved over the target, so a reader never
        // sees a half-written network.
        await File.WriteAllBytesAsync(staging, bytes, cancellationToken);
        File.Move(staging, target, overwrite: true);

        using (_lock.EnterScope())
        {
            // Any older entry with this id is dropped first, so the index never lists one id
            // twice.
            _networks.RemoveAll(network => network.Id == id);
            _networks.Add(description);
            WriteIndex();
        }
        Changed?.Invoke();
        return description;
    }

    public Task Remove(string id)
    {
        using (_lock.EnterScope())
        {
            _networks.RemoveAll(network => network.Id == id);
            WriteIndex();
        }
        // The index is updated before the file is deleted, so a failed delete leaves only an
        // unlisted file.
        try { File.Delete(FilePath(id)); }
        catch (IOException ex)
        {
            // The index no longer lists it, which is what every reader goes by.
            RLog.Warning("Network file {Id} not deleted: {Message}", id, ex.Message);
        }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public event Action? Changed;

    string FilePath(string id) => Path.Combine(_folder, $"{id}.onnx");

    List<OnnxNetworkDescription> ReadIndex()
    {
        try
        {
            return File.Exists(_indexPath)
                ? JsonConvert.DeserializeObject<List<OnnxNetworkDescription>>(File.ReadAllText(_indexPath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // The network files stay on disk and can be imported again.
            RLog.Warning("Network library index unreadable, starting empty: {Message}", ex.Message);
            return [];
        }
    }

    void WriteIndex()
    {
        Directory.CreateDirectory(_folder);
        var path = _indexPath + ".tmp";
        // Written to a side file and moved into place, so an interrupted write does not leave a
        // truncated index.
        File.WriteAllText(path, JsonConvert.SerializeObject(_networks, Formatting.Indented));
        File.Move(path, _indexPath, overwrite: true);
    }
}
