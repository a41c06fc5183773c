namespace Zalralix.Services.Intents;

// The jobs on which the user has already allowed intents.
public sealed class JobIntentConsent
{
    /// <summary>
    /// Consent lasts as long as this instance and is never withdrawn here. Access goes through the
    /// lock because intents may be confirmed concurrently.
    /// </summary>
    private readonly HashSet<string> jobs = new();
    private readonly Lock gate = new();

    public void Allow(string jobId)
    {
        lock (gate)
        {
            jobs.Add(jobId);
        }
    }

    public bool IsAllowed(string jobId)
    {
        lock (gate)
        {
            return jobs.Contains(jobId);
        }
    }
}
