using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// The persistent state of one measurement run: an append-only event log plus the current
/// status, written to its own folder so a run can be resumed or deleted, and so long-running
/// events do not eat memory.
/// <para>
/// Folders are named after the run's identifier rather than a timestamp.
/// </para>
/// </summary>
public sealed class MeasurementRunFolder
{
    private const string StatusFileName = "run.json";
    private const string ParametersFileName = "parameters.json";
    private const string EventsFileName = "events.ndjson";
    private const string DeliveriesFolderName = "deliveries";
    private const string DeliveryExtension = ".rae";

    private static readonly byte NewLine = (byte)'\n';

    private FileStream? _eventWriter;
    private long _lastEventId;
    private readonly object _lock = new();
    private TaskCompletionSource _changed = NewSignal();

    private MeasurementRunFolder(string path, long lastEventId)
    {
        Path = path;
        _lastEventId = lastEventId;
    }

    /// <summary>Full path of the run's folder.</summary>
    public string Path { get; }

    /// <summary>Identifier of the run: its folder's name.</summary>
    public string Identifier => System.IO.Path.GetFileName(Path);

    private string StatusFile => System.IO.Path.Combine(Path, StatusFileName);
    private string ParametersFile => System.IO.Path.Combine(Path, ParametersFileName);
    private string EventsFile => System.IO.Path.Combine(Path, EventsFileName);
    private string DeliveriesFolder => System.IO.Path.Combine(Path, DeliveriesFolderName);

    /// <summary>Highest event id written so far; <c>0</c> when the run has no events yet.</summary>
    public long LastEventId
    {
        get { lock (_lock) { return _lastEventId; } }
    }

    /// <summary>Folder is created fresh for a run being started with a new identifier.</summary>
    public static MeasurementRunFolder Create(string root, string identifier)
    {
        MeasurementRunFolder folder = new(System.IO.Path.Combine(root, identifier), 0);
        Directory.CreateDirectory(folder.DeliveriesFolder);
        return folder;
    }

    /// <summary>
    /// Opens the folder of an existing run. A trailing event line without its newline
    /// (cut short, e.g. by power loss) is truncated away, since appending after it would
    /// leave a corrupt line in the middle of the log.
    /// </summary>
    public static MeasurementRunFolder Open(string path)
    {
        string eventsFile = System.IO.Path.Combine(path, EventsFileName);
        long lastId = 0;

        if (File.Exists(eventsFile))
        {
            byte[] bytes = File.ReadAllBytes(eventsFile);
            // With no newline at all, lastNewLine is -1 and usedLength 0, so the whole file is
            // treated as one cut-short line and truncated to empty.
            int lastNewLine = Array.LastIndexOf(bytes, NewLine);
            int usedLength = lastNewLine + 1;

            if (usedLength < bytes.Length)
            {
                using FileStream writer = new(eventsFile, FileMode.Open, FileAccess.Write);
                writer.SetLength(usedLength);
            }

            // Only the complete lines are parsed; unreadable lines are skipped, and with none left
            // the last id is 0.
            lastId = System.Text.Encoding.UTF8.GetString(bytes, 0, usedLength)
                .Split('\n')
                .Select(ParseLine)
                .OfType<StoredMeasurementRunEvent>()
                .LastOrDefault()?.Id ?? 0;
        }

        return new MeasurementRunFolder(path, lastId);
    }

    /// <summary>
    /// Totals taken in a single pass, without keeping events in memory.
    /// </summary>
    public (long readings, long failures, long operations) CountEvents()
    {
        long readings = 0;
        long failures = 0;
        long operations = 0;

        if (!File.Exists(EventsFile))
        {
            return (readings, failures, operations);
        }

        foreach (StoredMeasurementRunEvent stored in File.ReadLines(EventsFile)
            .Select(ParseLine).OfType<StoredMeasurementRunEvent>())
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(stored.DataJson);
            // Operations is the highest sequence seen, not a count: sequences 1, 2 and 5 give 5.
            // Events without a sequence count as 0.
            long sequence = document.RootElement.TryGetProperty("sequence", out System.Text.Json.JsonElement sequenceElement)
                ? sequenceElement.GetInt64()
                : 0;
            operations = Math.Max(operations, sequence);

            // Types other than reading and failure still count toward operations through their
            // sequence.
            if (stored.Type == "reading")
            {
                readings++;
            }
            else if (stored.Type == "failure")
            {
                failures++;
            }
        }

        return (readings, failures, operations);
    }

    /// <summary>Current status, or <c>null</c> when no readable status file exists.</summary>
    public MeasurementRunStatus? ReadStatus()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<MeasurementRunStatus>(
                File.ReadAllText(StatusFile), SseEventJson.Options);
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written through a temporary file, so a reader or a crash sees either the old status or the
    /// new one, never half a file.
    /// </summary>
    public void WriteStatus(MeasurementRunStatus status) =>
        WriteAtomically(StatusFile, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(status, SseEventJson.Options));

    public void WriteParameters(IReadOnlyList<DeviceOperationParameter> parameters) =>
        WriteAtomically(ParametersFile, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            parameters.Select(parameter => new { key = parameter.Key, value = (object)parameter.Value }).ToList(),
            SseEventJson.Options));

    public IReadOnlyList<DeviceOperationParameter> ReadParameters()
    {
        try
        {
            if (!File.Exists(ParametersFile))
            {
                return Array.Empty<DeviceOperationParameter>();
            }

            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(ParametersFile));
            System.Text.Json.JsonElement root = document.RootElement;

            // A parameter without a value is read back as null; the value is cloned because the
            // document is disposed on return.
            return root.EnumerateArray().Select(parameter => new DeviceOperationParameter
            {
                Key = parameter.GetProperty("key").GetString() ?? string.Empty,
                Value = parameter.TryGetProperty("value", out System.Text.Json.JsonElement value)
                    ? JsonElementToObjectConverter.Convert(value.Clone())
                    : null,
            }).ToList();
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return Array.Empty<DeviceOperationParameter>();
        }
    }

    /// <summary>Appends an event and wakes any reader currently waiting on the log.</summary>
    public long AppendEvent(string type, object data)
    {
        lock (_lock)
        {
            // The writer is opened lazily and kept open across appends; FileShare.Read and Delete
            // let readers follow the log and let the folder be removed while it is open.
            _eventWriter ??= new FileStream(EventsFile, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);

            // Ids start at 1 and go up by one per append, under the lock, so the log stays in id
            // order.
            long id = _lastEventId + 1;
            byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new MeasurementRunEvent(id, type, data), SseEventJson.Options);

            _eventWriter.Write(bytes);
            _eventWriter.WriteByte(NewLine);
            // Flushing after each event keeps readers on their own stream from seeing a line
            // without its newline for long.
            _eventWriter.Flush();

            _lastEventId = id;

            // The old signal is swapped for a fresh one before it completes, so every reader
            // waiting wakes once and the next wait needs a newer append.
            TaskCompletionSource wake = _changed;
            _changed = NewSignal();
            wake.TrySetResult();
            return id;
        }
    }

    /// <summary>Releases the write handle so the folder can be moved or deleted.</summary>
    public void CloseEvents()
    {
        lock (_lock)
        {
            _eventWriter?.Dispose();
            _eventWriter = null;
        }
    }

    /// <summary>
    /// Reads the events written after <paramref name="afterId"/>.
    ///
    /// <para>
    /// This reads and parses the log through its own stream, separate from the writer —
    /// the two share only the file on disk. When the end of the file is reached it waits
    /// for the next appended event, and it stops after the <c>end</c> event.
    /// </para>
    /// </summary>
    public async IAsyncEnumerable<StoredMeasurementRunEvent> ReadEvents(long afterId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // OpenOrCreate lets a follower start before the first event creates the log; write sharing
        // is needed because the writer keeps its handle open.
        await using FileStream reader = new(
            EventsFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 65_536, useAsync: true);

        byte[] buffer = new byte[65_536];
        List<byte> pending = new();

        while (true)
        {
            Task changed;

            // The signal is captured before reading, so an event appended between reaching end of
            // file and waiting still completes this task and the loop rereads instead of sleeping.
            lock (_lock)
            {
                changed = _changed.Task;
            }

            while (true)
            {
                int read = await reader.ReadAsync(buffer, cancellationToken);

                if (read <= 0)
                {
                    break;
                }

                int start = 0;

                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != NewLine)
                    {
                        continue;
                    }

                    pending.AddRange(buffer.AsSpan(start, i - start));
                    start = i + 1;

                    string line = System.Text.Encoding.UTF8.GetString(pending.ToArray());
                    pending.Clear();

                    StoredMeasurementRunEvent? parsed = ParseLine(line);

                    if (parsed is null)
                    {
                        continue;
                    }

                    // Lines up to afterId are skipped rather than sought past, since ids are only
                    // known by parsing; an end event among them still ends the stream so a
                    // finished run is never waited on.
                    if (parsed.Id <= afterId)
                    {
                        if (parsed.Type == "end")
                        {
                            yield break;
                        }

                        continue;
                    }

                    yield return parsed;

                    if (parsed.Type == "end")
                    {
                        yield break;
                    }
                }

                // Bytes after the last newline in this chunk are carried over, so a line split
                // across reads or still being written is parsed only once its newline arrives.
                pending.AddRange(buffer.AsSpan(start, read - start));
            }

            // Cancellation during this wait ends the enumeration with an exception rather than a
            // normal finish.
            await changed.WaitAsync(cancellationToken);
        }
    }

    public void WriteDelivery(long sequence, byte[] rae) =>
        WriteAtomically(DeliveryFile(sequence), rae);

    public byte[]? ReadDelivery(long sequence)
    {
        try
        {
            return File.ReadAllBytes(DeliveryFile(sequence));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    public bool DeleteDelivery(long sequence)
    {
        string file = DeliveryFile(sequence);

        if (!File.Exists(file))
        {
            return false;
        }

        File.Delete(file);
        return true;
    }

    /// <summary>Sequences that still have a delivery waiting on disk, in order.</summary>
    public IReadOnlyList<long> PendingDeliveries()
    {
        try
        {
            // Files whose name is not a number are ignored; names sort numerically, so 00000010
            // comes after 00000009.
            return Directory.EnumerateFiles(DeliveriesFolder, $"*{DeliveryExtension}")
                .Select(file => (long?)(long.TryParse(System.IO.Path.GetFileNameWithoutExtension(file), out long sequence)
                    ? sequence
                    : (long?)null))
                .OfType<long>()
                .Order()
                .ToList();
        }
        catch (DirectoryNotFoundException)
        {
            return Array.Empty<long>();
        }
    }

    /// <summary>Removes the whole folder, releasing the write handle first.</summary>
    public void Delete()
    {
        // The write handle is closed first, since an open handle can block deleting the events
        // file.
        CloseEvents();
        Directory.Delete(Path, true);
    }

    private string DeliveryFile(long sequence) =>
        System.IO.Path.Combine(DeliveriesFolder, sequence.ToString("D8") + DeliveryExtension);

    private static void WriteAtomically(string file, byte[] content)
    {
        // The temporary file sits in the same folder, so the replacing move stays on one volume.
        string temporaryFile = file + ".tmp";
        File.WriteAllBytes(temporaryFile, content);
        File.Move(temporaryFile, file, true);
    }

    private static StoredMeasurementRunEvent? ParseLine(string line)
    {
        // Empty lines, such as the text after the final newline, are not events.
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(line);
            System.Text.Json.JsonElement root = document.RootElement;

            long id = root.GetProperty("id").GetInt64();
            string type = root.GetProperty("type").GetString() ?? string.Empty;
            System.Text.Json.JsonElement data = root.GetProperty("data");

            return new StoredMeasurementRunEvent(id, type, data.GetRawText());
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Continuations run asynchronously so waking readers inside AppendEvent never runs their loops
    /// while the lock is held.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
