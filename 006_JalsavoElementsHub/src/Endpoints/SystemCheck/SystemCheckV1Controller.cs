/*
 * Serves two HTTP endpoints under the versioned system route. The GET endpoint gets a new run from
 * the injected check service, registers three checks on it, awaits them, and maps the finished run
 * to a version 1 DTO. The POST endpoint picks a failure by a string parameter. It throws for some
 * values and returns an error result for others, so each error path can be exercised.
 */
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.SeltaVex.Services.SystemCheck;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

namespace Jalsavo.ElementsHub.Endpoints.SystemCheck;

/// <summary>
/// Test and integration actions for the system check API.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("System")]
[Route($"v{{version:apiVersion}}/system")]
public class SystemCheckV1Controller : ControllerBase
{
    private readonly ISystemCheckService _systemCheckSvc;

    public SystemCheckV1Controller(ISystemCheckService systemCheckService)
    {
        _systemCheckSvc = systemCheckService;
    }

    [Log]
    [HttpGet("checks", Order = 1)]
    public async Task<IActionResult> GetSystemCheck()
    {
        // Performs a sample system check with a few tests that can be updated as required
        var systemCheckRun = _systemCheckSvc.SpawnSystemCheckRun();

        // The run must be spawned before checks are added, and checks must be added before
        // RunChecks; the mapper only sees what the run holds.
        _systemCheckSvc.AddCheck(systemCheckRun,
            typeof(UsbControllerVersion3AvailableCheck),
            localizedName: "USB Controller Version 3");

        _systemCheckSvc.AddCheck(systemCheckRun,
            typeof(MinimumMemoryCheck),
            options: new () { Options = { { "minimum", "8" } } },
            localizedName: "Minimum Memory");

        _systemCheckSvc.AddCheck(systemCheckRun,
            typeof(FreeMemoryCheck),
            options: new() { ErrorIsWarning = true, Options = { { "minimum", "2" } } },
            localizedName: "Free Memory");

        // Awaited before mapping so the DTO holds finished results, not a run still in progress.
        await _systemCheckSvc.RunChecks(systemCheckRun);

        SystemCheckRunDtoV1 result = SystemCheckMapper.ToV1Dto(systemCheckRun);
        return Ok(result);
    }

    [Log]
    [HttpPost("errors/raise-exception", Order = 90)]
    [ProducesResponseType(typeof(ErrorInfo), 400)]
    [ProducesResponseType(typeof(ErrorInfo), 404)]
    [ProducesResponseType(typeof(ErrorInfo), 424)]
    [ProducesResponseType(typeof(ErrorInfo), 500)]
    public ActionResult RaiseDeviceException(string errorType)
    {
        // Matching is case-insensitive, so "notFound" or "NOTFOUND" both become "notfound" and hit
        // that case.
        switch (errorType.ToLowerInvariant())
        {
            // 424 - Device call error
            case "device":
                var sdkEx = new Jalsavo.Sdk.Devices.Business.Errors.DeviceConnectException(
                    ErrorCodes.E31DemoError,
                    "This is a device test exception to test the error handling.",
                    Sdk.Devices.Business.Errors.ExceptionCategory.BackEnd);
                // Thrown rather than returned, so the response is produced by whatever exception
                // handling sits above this action.
                throw sdkEx;

            // 500 - unhandled server error (non ApiException)
            case "unhandled":
                throw new ApplicationException("This is a test exception to test the error handling.");

            // 404 - not found
            case "notfound":
                return new ApiNotFound(ErrorCodes.E31DemoError, "This is a test exception to test the error handling.");

            // 400 - generic error, unsupported
            default:
                // Any value not matched above, including an empty string, lands here.
                return new ApiBadRequest(ErrorCodes.E31DemoError, $"No error type specified, please specify one of the following: device, unhandled, notFound.");

        }
    }
}
