namespace Zalralix.Services.Intents;

// The jobs on which the user has already allowed intents, each for the origin and caller that asked.
public sealed class JobIntentConsent
{
    /// <summary>
    /// Consent lasts as long as this instance and is never withdrawn here. Access goes through the
    /// lock because intents may be confirmed concurrently.
    /// </summary>
    private readonly HashSet<(IntentOrigin Origin, string? Caller, string? Session, string Job)> jobs = new();
    private readonly Lock gate = new();

    public void Allow(IntentStart start, string jobId)
    {
        lock (gate)
        {
            jobs.Add((start.Origin, start.Caller?.Id, start.Caller?.Session, jobId));
        }
    }

    public bool IsAllowed(IntentStart start, string jobId)
    {
        lock (gate)
        {
            return jobs.Contains((start.Origin, start.Caller?.Id, start.Caller?.Session, jobId));
        }
    }
}
