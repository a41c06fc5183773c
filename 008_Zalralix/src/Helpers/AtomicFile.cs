namespace Zalralix.Helpers;

using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>Writing a whole file that another process may read soon afterwards. The content goes to a staging file beside it first and is then moved into place, so an exception while writing cannot leave a shortened file behind for the other side to read as though it were complete.</summary>
/// <remarks>Writing straight over a shared file instead would leave it empty while it was being written, and several writers could interleave their characters.</remarks>
public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        // A fresh name for each call, so two writers never share a staging file.
        string staging = Staging(path);

        try
        {
            File.WriteAllText(staging, content);
            // Overwrite is required because the target usually exists already.
            File.Move(staging, path, true);
        }
        finally
        {
            // After a successful move the staging file is gone and File.Delete does nothing when a
            // file is missing, so this only clears what a failed write left.
            File.Delete(staging);
        }
    }

    public static async Task WriteAllTextAsync(string path, string content, System.Threading.CancellationToken cancellationToken = default)
    {
        string staging = Staging(path);

        try
        {
            await File.WriteAllTextAsync(staging, content, cancellationToken);
            File.Move(staging, path, true);
        }
        finally
        {
            File.Delete(staging);
        }
    }

    /// <summary>
    /// For example "a.json" stages as "a.json.&lt;32 hex digits&gt;.tmp" in the same directory.
    /// </summary>
    private static string Staging(string path) => $"{path}.{Guid.NewGuid():N}.tmp";
}
