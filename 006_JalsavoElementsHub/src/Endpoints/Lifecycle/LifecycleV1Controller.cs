/*
 * Exposes HTTP endpoints under v{version}/lifecycle that start, stop and end the ElementsHub
 * services. Initialization first passes the request's data and log directories to the device
 * configuration service, then awaits the lifecycle service and turns a false result into a 500
 * problem response. Shutdown awaits the lifecycle service and answers 200 with a fixed message.
 * Exit is limited to loopback callers and only asks the exit service to end the process.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.ElementsHub.Business.Core.Runtime;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Endpoints.Lifecycle.Satellite;

namespace Jalsavo.ElementsHub.Endpoints.Lifecycle;

[ApiVersion("1.0")]
[ApiController]
[Route("v{version:apiVersion}/lifecycle")]
[Tags("Lifecycle")]
public class LifecycleV1Controller(
    ILifecycleService lifecycleService,
    IDevicesConfigurationService devicesConfigurationService,
    IHubExitService hubExitService) : ControllerBase
{
    /// <summary>
    /// Initialize services based on the current device configuration.
    /// </summary>
    [HttpPost("initialize")]
    [Log]
    public async Task<ActionResult> InitializeServices(ServiceSettingsV1Dto settings)
    {
        // The paths are set before InitializeService is awaited, so they are already in place when
        // initialization runs.
        devicesConfigurationService.UpdatePaths(settings.DataDirectory, settings.LogDirectory);
        bool success = await lifecycleService.InitializeService();
        if (!success)
        {
            return Problem(
                title: "Initialization failed.",
                type: null,
                statusCode: StatusCodes.Status500InternalServerError,
                detail: null);
        }

        return Ok("Initialization complete.");
    }

    /// <summary>
    /// Shutdown and cleanup all initialized services.
    /// </summary>
    [HttpPost("shutdown")]
    [Log]
    public async Task<ActionResult> ShutdownServices()
    {
        bool success = await lifecycleService.ShutdownService();
        return Ok("Service shutdown complete.");
    }

    /// <summary>
    /// Exit the application.
    /// </summary>
    [HttpPost("exit")]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType<ProblemDetails>(StatusCodes.Status403Forbidden, "application/problem+json")]
    [Log]
    public ActionResult ExitApplication()
    {
        // Intentionally local-only, as this stops the ElementsHub process.
        IPAddress? remoteIpAddress = HttpContext.Connection.RemoteIpAddress;
        if (remoteIpAddress is null || !IPAddress.IsLoopback(remoteIpAddress))
        {
            return Problem(
                title: "Exit is only accepted from the local machine.",
                type: null,
                statusCode: StatusCodes.Status403Forbidden,
                detail: null);
        }

        hubExitService.RequestExit();
        // The 202 Accepted status means the exit was requested, not that it has finished, since
        // RequestExit returns before the process ends.
        return Accepted();
    }
}
