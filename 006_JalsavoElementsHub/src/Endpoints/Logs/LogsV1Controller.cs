using Microsoft.AspNetCore.Mvc;
using System.IO;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.ElementsHub.Base.Aspects;

namespace Jalsavo.ElementsHub.Endpoints.Logs;

[ApiVersion("1.0")]
[ApiController]
[Route("v{version:apiVersion}")]
[Tags("Logs")]
public class LogsV1Controller : ControllerBase
{
    /// <summary>
    /// Gets the current RLog file as plain text.
    /// </summary>
    [HttpGet("logs")]
    [Log]
    public IActionResult GetLogs()
    {
        string logFilename = RLog.LogFilename;
        if (string.IsNullOrEmpty(logFilename) || !global::System.IO.File.Exists(logFilename))
        {
            return NotFound("Log file not found.");
        }

        // Use FileShare.ReadWrite so RLog can keep writing while this endpoint streams the file.
        FileStream stream = new(logFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return File(stream, "text/plain", Path.GetFileName(logFilename), enableRangeProcessing: true);
    }
}
