/*
 * Writes a file describing the running process into a runtime directory and deletes it on
 * shutdown. The description holds the process ID, listening URLs, version, environment, log file,
 * start time, and the started-by and requested-by values from configuration. Stale descriptors are
 * pruned just before each write. Deletion happens both when stopping begins and in StopAsync, and
 * both use the process ID captured at construction.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Jalsavo.ElementsHub.Runtime;
namespace Jalsavo.ElementsHub.Business.Core.Runtime
{
    /// <summary>
    /// Publishes this process' runtime descriptor once the HTTP server is actually listening (so
    /// the URLs are real), and removes it again at shutdown. See <see cref="HubRuntimeDescriptor"/>.
    /// </summary>
    public class HubRuntimePublisherHostedService : IHostedService
    {
        private readonly IHostApplicationLifetime _lifetime;
        private readonly IServer _server;
        private readonly Jalsavo.SeltaVex.Services.Version.IVersionService _versionService;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly HubRuntimeDirectory _runtimeDirectory;
        /// <summary>
        /// Captured once so that publishing and both delete paths refer to the same descriptor
        /// file.
        /// </summary>
        private readonly int _processId;
        public HubRuntimePublisherHostedService(
            IHostApplicationLifetime lifetime,
            IServer server,
            Jalsavo.SeltaVex.Services.Version.IVersionService versionService,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            HubRuntimeDirectory runtimeDirectory)
        {
            _lifetime = lifetime;
            _server = server;
            _versionService = versionService;
            _configuration = configuration;
            _runtimeDirectory = runtimeDirectory;
            _processId = Environment.ProcessId;
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Publish runs as a lifetime callback outside StartAsync, and it catches its own
            // exceptions so that a write failure cannot break startup.
            _lifetime.ApplicationStarted.Register(Publish);
            // Deleting as soon as stopping begins removes the file early in shutdown; StopAsync
            // deletes again later in the stop sequence.
            _lifetime.ApplicationStopping.Register(() => _runtimeDirectory.Delete(_processId));
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _runtimeDirectory.Delete(_processId);
            return Task.CompletedTask;
        }
        private void Publish()
        {
            try
            {
                var addressesFeature = _server.Features.Get<IServerAddressesFeature>();
                // A server without the addresses feature gives an empty URL list rather than an
                // error.
                List<string> urls = addressesFeature?.Addresses.ToList() ?? new List<string>();
                using Process self = Process.GetCurrentProcess();
                // StartTime is local time, so the DateTimeOffset carries the local offset; a
                // missing started-by setting becomes "external".
                var descriptor = new HubRuntimeDescriptor
                {
                    ProcessId = _processId,
                    Urls = urls,
                    Version = _versionService.GetCurrentVersion(),
                    Environment = AppService.EnvironmentName,
                    LogFile = SeltaVex.Logger.RLog.LogFilename,
                    StartedAt = new DateTimeOffset(self.StartTime),
                    StartedBy = _configuration["started-by"] ?? "external",
                    RequestedBy = HubStartedBy.NormalizeRequestedBy(_configuration["requested-by"]),
                };
                // Pruning runs before this process's own descriptor is written.
                int pruned = _runtimeDirectory.PruneStale();
                if (pruned > 0)
                    SeltaVex.Logger.RLog.Info("Removed {count} stale runtime descriptor(s).", pruned);
                _runtimeDirectory.Write(descriptor);
                SeltaVex.Logger.RLog.Info("Runtime descriptor written to {file}.", _runtimeDirectory.FileFor(_processId));
            }
            catch (Exception ex)
            {
                // A failed write is only a warning, and the host keeps running without a
                // descriptor.
                SeltaVex.Logger.RLog.Warning(ex, "Could not write the runtime descriptor.");
            }
        }
    }
}
