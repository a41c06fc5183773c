using System.CodeDom.Compiler;

namespace Jalsavo.SeltaVex.Services.Processes
{
    /// <summary>
    /// Service for managing processes.
    /// </summary>
    [GeneratedCode("AutomaticInterface", "")]
    public interface IProcessesService
    {
        /// <summary>  
        /// Gets a list of running processes.
        /// </summary>
        /// <returns>Returns a list of running processes.</returns>
        IReadOnlyList<ActiveProcess> GetActiveProcesses();

        /// <summary>
        /// Starts a process and returns the <see cref="ActiveProcess"/>.
        /// </summary>
        /// <param name="filename">The name of the process to start.</param>
        /// <param name="arguments">The arguments supplied to the process</param>
        /// <param name="workingDirectory">The working directory of the process.</param>
        /// <param name="environmentVariables">Any environment variables for the process.</param>
        /// <param name="logProcessStart">Whether to log the calling of this method in the log.</param>
        /// <param name="outputReceived">The output received event of the process.</param>
        /// <param name="errorOutputReceived">The error output received event of the process.</param>
        /// <returns>Returns the <see cref="ActiveProcess"/> of that process.</returns>
        ActiveProcess StartProcess(string filename, string arguments = "", string? workingDirectory = null,
                                              IReadOnlyDictionary<string, string> environmentVariables = null,
                                              bool logProcessStart = true, Action<string>? outputReceived = null,
                                              Action<string>? errorOutputReceived = null);
    }
}
