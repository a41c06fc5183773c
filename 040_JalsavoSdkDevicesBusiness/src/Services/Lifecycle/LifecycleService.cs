/*
 * Raises the Initialize and Shutdown events for subscribed services and tracks two flags, so a
 * shutdown is skipped when already shut down while initialization may repeat.
 */
using Jalsavo.SeltaVex.Events;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;

namespace Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

public class LifecycleService : ILifecycleService, ILifecycle
{
    private readonly IDevicesConfigurationService _devicesConfigurationService;

    public LifecycleService(IDevicesConfigurationService devicesConfigurationService)
    {
        _devicesConfigurationService = devicesConfigurationService;
    }

    public event AsyncEventHandler? Initialize;
    public event AsyncEventHandler? Shutdown;
    /// <summary>
    /// Reads the configuration service on every access rather than caching the value.
    /// </summary>
    public ServiceSettings ServiceSettings => _devicesConfigurationService.ServiceSettings;
    private bool _isInitialized;
    private bool _isShutDown;

    public async Task<bool> InitializeService()
    {
        RLog.Info("Lifecycle: Initializing service...");
        if (_isInitialized)
        {
            RLog.Warning("Lifecycle: Service already initialized. Triggering reinitialize...");
        }

        // A repeated call still raises Initialize again; clearing the shut-down flag lets the next
        // shutdown run.
        _isInitialized = true;
        _isShutDown = false;

        if (Initialize != null)
        {
            await AsyncEventHandlerInvoker.InvokeAsync(Initialize, this);
        }

        return true;
    }

    public async Task<bool> ShutdownService()
    {
        RLog.Info("Lifecycle: Shutting down service...");
        // The flag starts false, so a shutdown before any initialization still runs and raises
        // Shutdown.
        if (_isShutDown)
        {
            RLog.Warning("Lifecycle: Services already shut down. Skipping service shutdown procedure.");
            return false;
        }

        // The flags are set before the handlers run, so a later shutdown is skipped even if a
        // handler throws.
        _isInitialized = false;
        _isShutDown = true;

        if (Shutdown != null)
        {
            await AsyncEventHandlerInvoker.InvokeAsync(Shutdown, this);
        }

        return true;
    }
}
