namespace Zalralix.Services;

/// <summary>No crash reporting in this build: not available, nothing is sent.</summary>
public sealed class NoOpCrashReportingSettings : ICrashReportingSettings
{
    public bool IsAvailable => false;

    public bool SendReports => false;

    public void SetSendReports(bool sendReports)
    {
    }
}
