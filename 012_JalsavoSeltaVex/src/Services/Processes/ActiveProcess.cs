using System.Diagnostics;
using System.Runtime.InteropServices;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.SeltaVex.Services.Processes
{
    /// <summary>
    /// A sub-process started by the <see cref="ProcessesService"/>.
    /// </summary>
    public class ActiveProcess
    {
        private const int SigTerm = 15;

        private readonly Process process;

        public ActiveProcess(Process process, string filename)
        {
            this.process = process;
            Filename = filename;
            process.Exited += (sender, args) => Exited?.Invoke(this, args);
        }

        /// <summary>
        /// The file the process was started from.
        /// </summary>
        public string Filename { get; }

        /// <summary>
        /// The process id.
        /// </summary>
        public int Id => process.Id;

        /// <summary>
        /// True once the process has ended.
        /// </summary>
        public bool HasExited
        {
            get
            {
                try
                {
                    return process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Raised when the process ends.
        /// </summary>
        public event EventHandler? Exited;

        /// <summary>
        /// Asks the process to exit: closes its main window on Windows, sends SIGTERM elsewhere.
        /// </summary>
        public void Exit()
        {
            if (HasExited)
                return;
            try
            {
                if (OperatingSystem.IsWindows())
                    process.CloseMainWindow();
                else
                    kill(process.Id, SigTerm);
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Unable to ask process {Filename} to exit", Filename);
            }
        }

        /// <summary>
        /// Kills the process and its children.
        /// </summary>
        public void Kill()
        {
            if (HasExited)
                return;
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Unable to kill process {Filename}", Filename);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
