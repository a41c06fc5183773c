namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Starts the Hub as an independent process, for an updated client that takes
/// the place of the one it replaces.
/// </summary>
public static class HubRelauncher
{
    /// <summary>
    /// Starts <paramref name="hubExecutable"/> with <paramref name="hubArguments"/> and
    /// reports whether it could be started: 0 on success, 2 when the executable does not
    /// exist, 3 when the process could not be started.
    /// </summary>
    public static int Relaunch(string hubExecutable, IReadOnlyList<string> hubArguments)
    {
        if (!File.Exists(hubExecutable))
        {
            return 2;
        }

        // Shell execution keeps the new process apart from this one, so it survives this client
        // exiting.
        var startInfo = new System.Diagnostics.ProcessStartInfo(hubExecutable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(hubExecutable) ?? AppContext.BaseDirectory
        };

        foreach (var argument in hubArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = System.Diagnostics.Process.Start(startInfo);

        // Process.Start can return null without throwing when no new process was created;
        // disposing the handle here does not stop the Hub.
        return process is null ? 3 : 0;
    }
}
