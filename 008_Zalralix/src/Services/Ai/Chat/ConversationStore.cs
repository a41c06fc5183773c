using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Zalralix.Helpers;
using Jalsavo.SeltaVex.Logger;
using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Chat;

// On-disk form: a conversation is its display transcript plus its model history, since the
// two diverge — tool calls are shown as steps but not everything there is carried in the
// request, and the history also carries results the assistant never showed.
public sealed class AiConversation
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string? Title { get; set; }
    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.Now;
    public List<AiChatItem> Items { get; init; } = [];
    public List<ChatMessage> History { get; init; } = [];

    // Standing instructions given at the last turn.
    public string? Instructions { get; set; }

    // What the model may see of the instrument — the snapshot, unless the user checks again.
    public string? LastApplicationState { get; set; }

    /// <summary>
    /// MessageCount counts only user messages, so a conversation made of tool steps and replies
    /// alone shows zero.
    /// </summary>
    public AiConversationSummary Summary() =>
        new(Id, Title ?? string.Empty, Created, Updated, Items.OfType<UserMessageItem>().Count());
}

public sealed record AiConversationSummary(string Id, string Title, DateTimeOffset Created, DateTimeOffset Updated, int MessageCount);

// Local conversation store: one JSON file per conversation plus an index, under the
// settings folder.
public sealed class AiConversationStore : IAiConversationStore
{
    private const string IndexFile = "index.json";
    private const int MaxConversations = 200;

    // The library's options and metadata resolver, with the reflection-based resolver as a
    // fallback for the types it has no contract for, such as the conversation itself and
    // the tool arguments and results it carries.
    public static readonly JsonSerializerOptions SerializerOptions =
        new(AIJsonUtilities.DefaultOptions)
        {
            TypeInfoResolver = JsonTypeInfoResolver.Combine(AIJsonUtilities.DefaultOptions.TypeInfoResolver, new DefaultJsonTypeInfoResolver()),
            WriteIndented = false,
        };

    private readonly string _folder;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<AiConversationSummary>? _index;

    public event Action? Changed;

    public AiConversationStore(string configBasePath)
    {
        // Every conversation file and the index live in this one subfolder; PathOf and the index
        // read both assume it.
        _folder = Path.Combine(configBasePath, "ai-conversations");
    }

    public async Task<IReadOnlyList<AiConversationSummary>> List()
    {
        // The index is cached in a shared list, so every reader and writer goes through the gate,
        // even one that only sorts a copy.
        await _gate.WaitAsync();
        try { return (await Index()).OrderByDescending(summary => summary.Updated).ToList(); }
        finally { _gate.Release(); }
    }

    public async Task<AiConversation?> Load(string id)
    {
        // An id that is not hex, or is empty or longer than 64, gives no path and reads as "not
        // found" rather than failing.
        var path = PathOf(id);
        if (path is null || !File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            // Load does not take the gate: it reads the conversation file alone and never the
            // cached index, and the file is replaced whole by AtomicFile, so a save in progress
            // does not leave a half-written file to read.
            return await JsonSerializer.DeserializeAsync<AiConversation>(stream, SerializerOptions);
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file is treated as missing, so a caller starts a fresh
            // conversation instead of crashing.
            RLog.Warning("Failed to read AI conversation {Id}: {Message}", id, ex.Message);
            return null;
        }
    }

    public async Task Save(AiConversation conversation)
    {
        var path = PathOf(conversation.Id);
        if (path is null) return;

        // Only the file write and index update are gated; Changed fires after release, so a
        // handler may call List without blocking on the gate.
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_folder);
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(conversation, SerializerOptions));

            var index = await Index();
            // Remove first so a resave replaces the summary instead of leaving a duplicate entry
            // for the same id.
            index.RemoveAll(summary => summary.Id == conversation.Id);
            index.Add(conversation.Summary());
            // With 201 entries the oldest by Updated is dropped, and its file is deleted too, so
            // the disk never holds conversations the index no longer lists. ToList is needed
            // because the loop removes from the list it sorted.
            foreach (var overflow in index.OrderByDescending(summary => summary.Updated).Skip(MaxConversations).ToList())
            {
                index.Remove(overflow);
                TryDeleteFile(overflow.Id);
            }
            WriteIndex(index);
        }
        catch (Exception ex) { RLog.Warning("Failed to save AI conversation {Id}: {Message}", conversation.Id, ex.Message); }
        finally { _gate.Release(); }

        Changed?.Invoke();
    }

    public async Task Delete(string id)
    {
        await _gate.WaitAsync();
        try
        {
            var index = await Index();
            index.RemoveAll(summary => summary.Id == id);
            TryDeleteFile(id);
            WriteIndex(index);
        }
        finally { _gate.Release(); }

        Changed?.Invoke();
    }

    public async Task DeleteAll()
    {
        await _gate.WaitAsync();
        try
        {
            var index = await Index();
            foreach (var summary in index) TryDeleteFile(summary.Id);
            index.Clear();
            WriteIndex(index);
        }
        finally { _gate.Release(); }

        Changed?.Invoke();
    }

    private async Task<List<AiConversationSummary>> Index()
    {
        // Read from disk once; after that the in-memory list is authoritative and every change is
        // written back through WriteIndex.
        if (_index is not null) return _index;
        var path = Path.Combine(_folder, IndexFile);
        try
        {
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                _index = await JsonSerializer.DeserializeAsync<List<AiConversationSummary>>(stream, SerializerOptions);
            }
        }
        catch (Exception ex) { RLog.Warning("Failed to read the AI conversation index: {Message}", ex.Message); }
        // A missing or unreadable index starts as empty, and the next save overwrites it, so
        // orphaned files from before stay unlisted.
        return _index ??= [];
    }

    private void WriteIndex(List<AiConversationSummary> index)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            AtomicFile.WriteAllText(Path.Combine(_folder, IndexFile), JsonSerializer.Serialize(index, SerializerOptions));
        }
        catch (Exception ex) { RLog.Warning("Failed to write the AI conversation index: {Message}", ex.Message); }
    }

    private void TryDeleteFile(string id)
    {
        try { if (PathOf(id) is { } path && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { RLog.Warning("Failed to delete AI conversation {Id}: {Message}", id, ex.Message); }
    }

    // Our ids are hex; anything else is not one of ours and never touches the disk.
    private string? PathOf(string id) =>
        id.Length is > 0 and <= 64 && id.All(Uri.IsHexDigit) ? Path.Combine(_folder, id + ".json") : null;
}
