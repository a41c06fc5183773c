/*
 * A crash-reporting settings stub that is unavailable, never sends, and ignores changes.
 */
namespace Zalralix.Services.Maui;

public sealed class NoOpCrashReportingSettings : ICrashReportingSettings
{
    public bool IsAvailable => false;
    public bool SendReports => false;
    public void SetSendReports(bool sendReports) { }
}
