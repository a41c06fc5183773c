namespace Zalralix.Services;

/// <summary>
/// Stand-in <see cref="IFirstStartService"/> for hosts that do not ship the
/// real onboarding service. Reports already-completed so the onboarding gate
/// never shows where the no-op is used.
/// </summary>
public sealed class NoOpFirstStartService : IFirstStartService
{
    /// <summary>
    /// Always true, so any gate that waits on onboarding passes at once.
    /// </summary>
    public bool IsCompleted => true;

    /// <summary>
    /// Nothing is stored, and IsCompleted is already true, so calling this changes nothing.
    /// </summary>
    public void MarkCompleted() { /* nothing persisted */ }
}
