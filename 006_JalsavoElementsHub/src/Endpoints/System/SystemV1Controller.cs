/*
 * Serves GET v{version}/system/version for API version 1.0 as JSON. It builds a VersionV1Dto from
 * the injected version service and the static environment name.
 */
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Endpoints.System.Satellite;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.SeltaVex.Services.Version;

namespace Jalsavo.ElementsHub.Endpoints.System;

[ApiController]
[ApiVersion("1.0")]
[Route("v{version:apiVersion}/system")]
[Tags("System")]
public class SystemV1Controller(IVersionService versionService) : ControllerBase
{
    [HttpGet("version")]
    [ProducesResponseType<VersionV1Dto>(StatusCodes.Status200OK, "application/json")]
    [Log]
    public IActionResult GetVersion()
    {
        var response = new VersionV1Dto
        {
            Version = versionService.GetCurrentVersion(),
            Environment = AppService.EnvironmentName,
            ComponentVersions = new Dictionary<string, string>()
        };
        return Ok(response);
    }
}
