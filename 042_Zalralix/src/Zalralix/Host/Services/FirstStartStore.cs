/*
 * Records that the first-start wizard has finished, using a JSON marker file. IsCompleted checks
 * once whether the file exists and caches the answer; MarkCompleted writes the file and sets that
 * cache.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalralix.NativeCore;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// The durable first-start marker file <c>first-start.json</c> in the application config folder.
/// Deleting the file re-runs the wizard on the next launch.
/// </summary>
public sealed class FirstStartStore : IFirstStartService
{
    private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "first-start.json");

    /// <summary>
    /// Null until first read, so the file is checked at most once per instance.
    /// </summary>
    private bool? _completed;

    public bool IsCompleted => _completed ??= File.Exists(FilePath);

    public void MarkCompleted()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and then moving it over the marker means a partial write
            // never leaves a truncated first-start.json in place.
            var tempFile = FilePath + ".tmp";
            File.WriteAllText(
                tempFile,
                JsonSerializer.Serialize(
                    new State { CompletedOnUtc = DateTimeOffset.UtcNow },
                    FirstStartJsonContext.Default.State));
            File.Move(tempFile, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not persist the first-start state to {Path}", FilePath);
        }
        // Set even if saving failed, so this instance stops showing the wizard; a new instance
        // will still see no file.
        _completed = true;
        RLog.Info("First-start wizard completed");
    }

    public sealed class State
    {
        public DateTimeOffset CompletedOnUtc { get; set; }
    }
}

[JsonSerializable(typeof(FirstStartStore.State))]
internal sealed partial class FirstStartJsonContext : JsonSerializerContext;
