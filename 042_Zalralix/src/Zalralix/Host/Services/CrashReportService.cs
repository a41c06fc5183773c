using Zalralix.Services;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Web;

namespace Zalralix.Host.Services;

/// <summary>
/// Sends the current log files to the crash report server for analysis.
/// </summary>
/// <remarks>
/// The product identity and the destination come from compile-time constants instead of the shared configuration, because a crash may happen before that configuration has been read at all. A value still holding a '#' placeholder counts as not set; an environment variable can then supply the destination, and without it nothing is sent.
/// </remarks>
public sealed class CrashReportService
{
    private readonly ICrashReportingSettings _settings;

    /// <summary>The whole point is to leave evidence behind; bounded so a dead server cannot hold the app open during shutdown.</summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    private const string ProductUri = "zalralix";
    private const string Category = "release";

    /// <summary>The report server of this build.</summary>
    private const string ReportBaseUrl = "https://#REPORT_SERVER#/";

    /// <summary>Optional per-run destination, used when the checked-in values are not set.</summary>
    private const string TestUrlVariable = "ZALRALIX_CRASH_REPORT_URL";

    /// <summary>Suffix of the active log file name; removing it leaves the stem shared by the session's files.</summary>
    private const string SessionLogSuffix = "zalralix.log";

    public CrashReportService(ICrashReportingSettings settings)
    {
        _settings = settings;
    }


    /// <summary>
    /// Sends the log files of the current session. Every outcome is logged and the result is whether the server confirmed the upload.
    /// </summary>
    public async Task<bool> SendLogFiles()
    {
        try
        {
            // The user's choice in the settings decides.
            if (_settings.SendReports == false)
            {
                RLog.Info("Crash report: sending is switched off in the settings, log files not sent.");
                return false;
            }

            var target = ResolveTarget();
            if (target is null)
            {
                RLog.Info("Crash report: no report server configured in this build, log files not sent.");
                return false;
            }

            // The session's files are picked by the stem they share with the active log file.
            var files = GetSessionLogFiles();
            if (files.Count == 0)
            {
                RLog.Warning("Crash report: no log file to send.");
                return false;
            }

            // Version and time are part of the signed message and time is the freshness part, so they are produced fresh here rather than reused from any earlier session.
            var version = AppHelpers.GetCurrentVersion(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
            // The time format is fixed with the invariant culture, so the signed text does not
            // depend on the user's locale.
            var time = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH':'mm':'ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            var clientId = AppHelpers.ClientId;

            // The code is a hash over the same values sent in the query, so any change to this
            // text or its order has to match the server.
            var code = CryptoHelper.ToSha256($"sollera-{target.Product}-{target.Category}-{version}-{clientId}-{time}-lir");
            var uriEscapedUrl =
                $"{target.BaseUrl}?product={HttpUtility.UrlEncode(target.Product)}" +
                $"&category={HttpUtility.UrlEncode(target.Category)}" +
                $"&version={HttpUtility.UrlEncode(version)}" +
                $"&client={HttpUtility.UrlEncode(clientId)}" +
                $"&time={HttpUtility.UrlEncode(time)}" +
                $"&code={code}";

            RLog.Info("Crash report: sending {Count} log file(s) to {Server}...", files.Count, target.BaseUrl);

            var send = WebHelper.SendFiles(files, "file", uriEscapedUrl);
            // When the timeout wins, the send keeps running in the background; only the wait ends.
            var finished = await Task.WhenAny(send, Task.Delay(SendTimeout));
            if (ReferenceEquals(finished, send) == false)
            {
                RLog.Warning("Crash report: the report server did not answer within {Seconds} s.", SendTimeout.TotalSeconds);
                return false;
            }

            var response = await send;
            if (response?.IsSuccessStatusCode != true)
            {
                var body = response is null ? "no response" : await response.Content.ReadAsStringAsync();
                RLog.Warning("Crash report: sending failed. {Body}", body);
                return false;
            }

            RLog.Info("Crash report: log files sent.");
            return true;
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Crash report: sending failed.");
            return false;
        }
    }

    /// <summary>
    /// Where to report to: the patched constants of this build, or else the URL from the environment variable. Returns <c>null</c> when there is no destination, which stops the crash report before anything is sent.
    /// </summary>
    private static ReportTarget ResolveTarget()
    {
        // All three values have to be patched; one leftover placeholder sends the report to the
        // fallback or to nowhere.
        if (IsPatched(ReportBaseUrl) && IsPatched(ProductUri) && IsPatched(Category))
        {
            return new ReportTarget(ReportBaseUrl, ProductUri, Category);
        }

        var url = System.Environment.GetEnvironmentVariable(TestUrlVariable);
        if (string.IsNullOrWhiteSpace(url) == false)
        {
            // The fallback category "devmachine" keeps these uploads apart from release reports.
            return new ReportTarget(url, ProductUri, "devmachine");
        }

        return null;
    }

    /// <summary>True once a build has replaced the placeholder in the checked-in value.</summary>
    private static bool IsPatched(string value)
    {
        return value.Contains('#') == false;
    }

    /// <summary>
    /// Every log file of the session, in name order.
    /// </summary>
    private static List<string> GetSessionLogFiles()
    {
        var active = RLog.LogFilename;
        if (string.IsNullOrEmpty(active))
        {
            return [];
        }

        try
        {
            var directory = Path.GetDirectoryName(active);
            // For example, the active file "run42-zalralix.log" gives the stem "run42-", which
            // matches every "run42-*.log".
            var stem = Path.GetFileName(active).Replace(SessionLogSuffix, "");
            return Directory.GetFiles(directory, stem + "*.log").Order().ToList();
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Crash report: could not list the session's log files.");
            // If the listing fails, at least the active file is sent.
            return [active];
        }
    }

    /// <summary>What to report to and the identity to report as; the identity is signed, so it has to be the product's own.</summary>
    private sealed record ReportTarget(string BaseUrl, string Product, string Category);
}
