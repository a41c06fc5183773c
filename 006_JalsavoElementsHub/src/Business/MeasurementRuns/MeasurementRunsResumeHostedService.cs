using Microsoft.Extensions.Hosting;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Ensures the measurement runs are loaded once the hub is up; resuming starts there.</summary>
public sealed class MeasurementRunsResumeHostedService(IMeasurementRunService runs) : IHostedService
{
    private readonly IMeasurementRunService _runs = runs;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Reading Root forces the singleton to be built, whose constructor loads and resumes runs
        // at start-up instead of on the first request.
        _ = _runs.Root;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
