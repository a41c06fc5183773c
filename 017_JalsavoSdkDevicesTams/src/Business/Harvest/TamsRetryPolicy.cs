using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Retry behaviour for <see cref="TamsInstrumentClient"/>.
/// </summary>
public sealed record TamsRetryPolicy
{
    /// <summary>
    /// Default profile.
    /// </summary>
    public static TamsRetryPolicy Transfer { get; } = new();

    /// <summary>
    /// First and growth base for connection failure backoff.
    /// </summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Ceiling for the exponential connection failure backoff.</summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Total connection attempts per call, including the first. A value of 1 disables connection retry.</summary>
    public int? MaxConnectionAttempts { get; init; }

    /// <summary>Total attempts when the instrument answers with a server error (HTTP 5xx).</summary>
    public int MaxServerErrorAttempts { get; init; } = 3;

    /// <summary>Per connection attempt timeout.</summary>
    public TimeSpan? ConnectTimeout { get; init; }

    /// <summary>Wait used when a 429 response carries no Retry-After header.</summary>
    public TimeSpan DefaultBusyDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Timeout for one read attempt.</summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Overall silence budget for one operation.</summary>
    public TimeSpan? GiveUpAfterSilence { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Probe profile for finding devices: a copy of this policy limited to three connection
    /// attempts. Server error retries are kept.
    /// </summary>
    public TamsRetryPolicy ForProbe()
    {
        // A with expression copies every other setting, including the test delay and clock, and
        // leaves the original unchanged.
        return this with { MaxConnectionAttempts = 3 };
    }

    // Internals for tests: injectable delay and clock source.
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// <summary>
    /// Tests replace this clock and Delay so backoff and silence budgets can be checked without
    /// real waiting.
    /// </summary>
    internal TimeProvider Time { get; init; } = TimeProvider.System;
}
