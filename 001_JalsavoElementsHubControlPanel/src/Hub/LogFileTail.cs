using System.Text;

namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Follows a hub log file that another process writes, adding each new line to the output
/// buffer. Reading starts at the current end of the file.
/// </summary>
public sealed class LogFileTail(string path, HubOutputBuffer output) : IDisposable
{
    private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(500);
    private readonly CancellationTokenSource _stop = new();

    public void Start() => _ = Task.Run(() => FollowAsync(_stop.Token));

    private async Task FollowAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The hub keeps the file open for writing, so it is shared for read and write.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            StringBuilder partial = new();

            while (!cancellationToken.IsCancellationRequested)
            {
                string? chunk = await reader.ReadToEndAsync(cancellationToken);
                if (chunk.Length == 0)
                {
                    await Task.Delay(_pollInterval, cancellationToken);
                    continue;
                }

                // Only complete lines are passed on; a line still being written waits for its end.
                partial.Append(chunk);
                string text = partial.ToString();
                int end = text.LastIndexOf('\n');
                if (end < 0)
                    continue;

                foreach (string line in text[..end].Split('\n'))
                    output.Append(line.TrimEnd('\r'));

                partial.Clear().Append(text[(end + 1)..]);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            output.AppendNote("Stopped following the hub log file: " + exception.Message);
        }
    }

    public void Dispose() => _stop.Cancel();
}
