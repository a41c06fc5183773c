/*
 * Looks for the desktop application at a fixed path under Program Files and starts it with
 * language and profile arguments. It can also download an installer over HTTP into the temp
 * folder, reporting progress, and run it until it exits. Launch reports failure by returning
 * false, and the download logs a warning instead of throwing for HTTP, IO and process-start
 * errors, while cancellation still propagates to the caller.
 */
using System.Diagnostics;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// Finds, starts and installs the Symmetron desktop application (Windows).
/// </summary>
public sealed class SymmetronLauncher
{
    private const string _installerUrl = "https://www.instrument-vendor.example/downloads/symmetron/symmetron-setup.exe";

    /// <summary>
    /// In a 32-bit process on 64-bit Windows, the ProgramFiles folder resolves to the x86 folder.
    /// </summary>
    private static string ExecutablePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Jalsavo", "Symmetron", "Symmetron.exe");

    /// <summary>
    /// The Windows check comes first, so the path is never probed on other systems.
    /// </summary>
    public bool IsInstalled => OperatingSystem.IsWindows() && File.Exists(ExecutablePath);

    /// <summary>
    /// Starts Symmetron in the given language with the given device profile; false when it is
    /// not installed or could not be started.
    /// </summary>
    public bool Launch(string language, string profileId)
    {
        if (!IsInstalled)
            return false;

        try
        {
            ProcessStartInfo startInfo = new(ExecutablePath) { UseShellExecute = true };
            // ArgumentList quotes each entry separately, so a profile id with spaces still arrives
            // as one argument.
            startInfo.ArgumentList.Add("--language");
            startInfo.ArgumentList.Add(language);
            startInfo.ArgumentList.Add("--profile");
            startInfo.ArgumentList.Add(profileId);
            using Process? process = Process.Start(startInfo);
            // With shell execute, Start can return null when no new process is created, and that
            // counts as failure.
            return process is not null;
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Could not start Symmetron.");
            return false;
        }
    }

    /// <summary>
    /// Downloads the installer to the temp folder, reporting a 0 to 1 fraction, and runs it
    /// until it exits.
    /// </summary>
    public async Task DownloadAndInstallAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        // A fixed name, so File.Create overwrites an earlier download.
        string installer = Path.Combine(Path.GetTempPath(), "symmetron-setup.exe");

        try
        {
            using HttpClient http = new();
            using HttpResponseMessage response = await http.GetAsync(_installerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length, and then no progress is ever reported.
            long? length = response.Content.Headers.ContentLength;

            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream target = File.Create(installer))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    total += read;
                    // After 40,960 of 81,920 bytes, this reports 0.5. A length of 0 is skipped,
                    // which avoids dividing by zero.
                    if (length is > 0)
                        progress.Report((double)total / length.Value);
                }
            }

            using Process? setup = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            // When no process object comes back, the method returns without waiting for the
            // installer.
            if (setup is not null)
                await setup.WaitForExitAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or System.ComponentModel.Win32Exception)
        {
            RLog.Warning(exception, "Could not download or install Symmetron.");
        }
    }
}
