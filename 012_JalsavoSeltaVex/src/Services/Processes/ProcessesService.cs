/*
 * Starts child processes without a shell or window and can pass each stdout or stderr line to a
 * callback. The ActiveProcess objects it starts are kept in one list, which is shared under a
 * lock. GetActiveProcesses prunes exited entries on each call and returns a copy.
 */
using System.Diagnostics;
using AutomaticInterface;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Services.Processes;

[GenerateAutomaticInterface]
public class ProcessesService : IProcessesService
{
    private readonly List<ActiveProcess> processes = [];

    public IReadOnlyList<ActiveProcess> GetActiveProcesses()
    {
        lock (processes)
        {
            // Exited entries are removed only here, so the list keeps them until this is called.
            processes.RemoveAll(p => p.HasExited);
            return [.. processes];
        }
    }

    public ActiveProcess StartProcess(string filename, string arguments = "", string? workingDirectory = null,
                                      IReadOnlyDictionary<string, string> environmentVariables = null,
                                      bool logProcessStart = true, Action<string>? outputReceived = null,
                                      Action<string>? errorOutputReceived = null)
    {
        // UseShellExecute must be false for stream redirection and for setting Environment
        // entries.
        var startInfo = new ProcessStartInfo(filename, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = outputReceived != null,
            RedirectStandardError = errorOutputReceived != null,
        };
        if (workingDirectory != null)
            startInfo.WorkingDirectory = workingDirectory;
        if (environmentVariables != null)
            foreach (var (name, value) in environmentVariables)
                startInfo.Environment[name] = value;

        if (logProcessStart)
            RLog.Info("Starting process {Filename} {Arguments}", filename, arguments);

        // EnableRaisingEvents must be true for Process.Exited to fire, which ActiveProcess
        // forwards.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Null Data marks the end of the stream, so it is not passed to the callback.
        if (outputReceived != null)
            process.OutputDataReceived += (_, e) => { if (e.Data != null) outputReceived(e.Data); };
        if (errorOutputReceived != null)
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) errorOutputReceived(e.Data); };

        // Wrapped before Start so the Exited subscription exists even if the process ends at once.
        var activeProcess = new ActiveProcess(process, filename);
        process.Start();
        // BeginOutputReadLine and BeginErrorReadLine are only valid after Start, and only on
        // streams that were redirected.
        if (outputReceived != null)
            process.BeginOutputReadLine();
        if (errorOutputReceived != null)
            process.BeginErrorReadLine();

        // Added only after Start succeeds. If Start throws, nothing is tracked.
        lock (processes)
            processes.Add(activeProcess);
        return activeProcess;
    }
}
