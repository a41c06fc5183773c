using CorUI.Services.Alert;
using CorUI.Services.Errors;
using Microsoft.Extensions.DependencyInjection;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Localization;
using Zalralix.Services;
using System.Threading.Tasks;

namespace Zalralix.Host.Services;

/// <summary>
/// Turns an unhandled error into a calm, finite shutdown: log it with its stack, upload the session's logs (if crash reporting is currently on), show an error, then exit.
/// </summary>
/// <remarks>
/// <para>
/// The process does not try to recover from any of these paths.
/// </para>
/// <para>
/// <see cref="OnDomainUnhandledException" /> shows no dialog; the upload there is bounded by a timeout.
/// During normal operation, <see cref="ShowCrashAlert" /> shows the error before the process exits.
/// </para>
/// </remarks>
public sealed class CrashHandler
{
    private readonly CrashReportService _reports;
    private readonly ICrashReportingSettings _settings;
    private readonly IServiceProvider _services;

    private const int MaximumReasonLength = 300;

    /// <summary>How long the log upload may still take once the alert is done.</summary>
    private static readonly TimeSpan ReportWaitAfterAlert = TimeSpan.FromSeconds(35);

    /// <summary>1 while the process is closing; the first error wins, the rest are logged only.</summary>
    private int _terminating;
    private int _unobservedReported;

    public CrashHandler(CrashReportService reports, ICrashReportingSettings settings, IServiceProvider services)
    {
        _reports = reports;
        _settings = settings;
        _services = services;
    }

    /// <summary>True once an unhandled error has started to close the process; further errors in that window are expected fallout.</summary>
    public bool IsTerminating => Volatile.Read(ref _terminating) == 1;

    /// <summary>Listens for the unhandled errors.</summary>
    public void Attach()
    {
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        _services.GetRequiredService<IUnhandledUiErrorService>().ErrorOccurred += OnUnhandledUiError;
    }

    /// <summary>Logs the error, shows an error dialog, waits up to 35 s for the log upload and then exits. The upload runs in parallel, so a slow show cannot hold the process.</summary>
    /// <param name="source">Short label of where it happened (e.g. WebView).</param>
    /// <param name="exception">The exception, can be <c>null</c> if the UI sent a diagnostics.</param>
    /// <param name="details">Longer text to append to the log, e.g. a JavaScript error with its source location - what the UI knows that the .NET exception lacks.</param>
    public void Terminate(string source, Exception exception, string details = null)
    {
        // Only the first caller goes on to report and exit; every later error is only logged, so
        // the alert and exit run once.
        if (Interlocked.Exchange(ref _terminating, 1) == 1)
        {
            RLog.Error(exception, "{Source}: further unhandled error while closing. {Details}", source, details ?? "");
            return;
        }

        RLog.Fatal(exception, "{Source}: unhandled error, Zalralix is closing. {Details}", source, details ?? "");

        // Packages and uploads the session's log files without blocking this handler; the alert
        // below covers the time the upload needs. Off the callback thread on purpose: a handler
        // should answer immediately.
        var report = Task.Run(_reports.SendLogFiles);

        // The alert and the exit run off the calling thread, so Terminate returns at once even
        // while the dialog is open.
        Task.Run(async () =>
        {
            try
            {
                await ShowCrashAlert(exception?.Message ?? details);
            }
            catch (Exception alertException)
            {
                // The process is closing either way; there is nowhere left to show this.
                RLog.Warning(alertException, "Could not show the crash alert.");
            }

            // The alert's time counts towards the upload, so after it closes the upload gets at
            // most 35 s more before the process exits.
            await Task.WhenAny(report, Task.Delay(ReportWaitAfterAlert));
            Exit();
        });
    }

    private void OnUnhandledUiError(UnhandledUiError error)
    {
        // A UI error carries no .NET exception, so the message and stack trace go in as details
        // and also become the dialog reason.
        Terminate("Blazor", null, error.Message + Environment.NewLine + error.StackTrace);
    }

    /// <summary>Last-resort handler for exceptions that are not caught anywhere else.</summary>
    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var exception = e.ExceptionObject as Exception;
        // A non-terminating report means the runtime goes on, so it only leaves evidence and must
        // not set the closing flag.
        if (e.IsTerminating == false)
        {
            // The runtime keeps going: leave evidence, but do not close the app for it.
            RLog.Error(exception, "Unhandled exception (not terminating): {Error}", exception?.GetType().Name ?? e.ExceptionObject);
            return;
        }

        // Shares the flag with Terminate, so a crash during an orderly close does not start a
        // second report.
        if (Interlocked.Exchange(ref _terminating, 1) == 1)
        {
            // Already closing and this one landed in the handler too: repeating the report would
            // help nobody, but the logger must still be closed once on the way out.
            RLog.Fatal(exception, "Unhandled exception while closing.");
            RLog.Close();
            return;
        }

        RLog.Fatal(exception, "Unhandled exception, the runtime is terminating Zalralix: {Error}", exception?.GetType().Name ?? e.ExceptionObject);

        // No ShowCrashAlert here: the runtime is terminating the process. The upload is waited
        // for with a bound before the logger is closed; the logs are on disk either way.
        Task.Run(_reports.SendLogFiles).Wait(ReportWaitAfterAlert);

        RLog.Close();
    }

    /// <summary>
    /// A task failed and nobody observed it. Without this hook such failures would leave no trace.
    /// </summary>
    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Observed either way: the point of this hook is to leave a trace, not to crash the process.
        e.SetObserved();
        RLog.Error(e.Exception, "Unobserved task exception");

        // The logs are uploaded once, unless the process is already closing.
        if (IsTerminating == false && Interlocked.Exchange(ref _unobservedReported, 1) == 0)
        {
            Task.Run(_reports.SendLogFiles);
        }
    }

    /// <summary>
    /// Error dialog with the condensed reason of the error, shown through the alert service of a new scope.
    /// </summary>
    private async Task ShowCrashAlert(string reason)
    {
        using var scope = _services.CreateScope();
        var alert = scope.ServiceProvider.GetService<IAlertService>();
        // Without an alert service in the container, no dialog is shown and the close carries on.
        if (alert is null)
        {
            return;
        }

        // The message text follows the current upload setting, so the user is not told logs were
        // sent when they were not.
        var text = RText.Get(_settings.SendReports ? "CrashMessage" : "CrashMessageNoReport", Summarise(reason));
        await alert.ShowError(RText.Get("CrashTitle"), text).ConfigureAwait(true);
    }

    /// <summary>Keeps the first line, trims whitespace and limits the length before putting the reason in a dialog; the full chain is in the log file.</summary>
    private static string Summarise(string reason)
    {
        // A null or empty reason, or one whose first line is only whitespace, becomes "---".
        var summary = reason?.Split('\n', 2)[0].Trim();
        if (string.IsNullOrEmpty(summary))
        {
            return "---";
        }

        // A 500-character first line becomes its first 300 characters plus "…".
        return summary.Length <= MaximumReasonLength ? summary : summary[..MaximumReasonLength] + "…";
    }

    private static void Exit()
    {
        RLog.Info("Closing Zalralix after the unhandled error.");
        // The logger is closed before Environment.Exit, so the last lines reach the file.
        RLog.Close();

        // The non-zero code marks the exit as an error.
        Environment.Exit(1);
    }
}
