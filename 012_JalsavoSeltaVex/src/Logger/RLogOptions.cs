namespace Jalsavo.SeltaVex.Logger
{
    /// <summary>
    /// The options <see cref="RLog"/> is initialized with.
    /// </summary>
    public class RLogOptions
    {
        /// <summary>
        /// Whether to write to the console.
        /// </summary>
        public bool UseConsole { get; set; } = true;

        /// <summary>
        /// Whether to write to a log file in <see cref="LogPath"/>.
        /// </summary>
        public bool UseFile { get; set; }

        /// <summary>
        /// The minimum level to log.
        /// </summary>
        public MinimumLevel MinimumLevel { get; set; } = MinimumLevel.Information;

        /// <summary>
        /// The folder of the log file.
        /// </summary>
        public string LogPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Logs");

        /// <summary>
        /// The name of the log file.
        /// </summary>
        public string LogFilename { get; set; } = "log.txt";
    }
}
