namespace Zalralix.Services;

/// <summary>
/// The opt-in toggle for crash reporting and feature analytics.
/// </summary>
public interface ICrashReportingSettings
{
    /// <summary>
    /// True when the build is a shipping build that supports these features at all. It only reads the DSN
    /// embedded in the assembly, carries no other consent logic.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Whether the user wants crashes, errors, slow paths and feature usage reported. Off by default, and
    /// this is the only question the app ever asks about it.
    /// </summary>
    bool SendReports { get; }

    /// <summary>
    /// Switches telemetry and the crash hook in one step. Saving is independent, so MAUI's settings service
    /// can be dependency injected as well.
    /// </summary>
    void SetSendReports(bool sendReports);
}
