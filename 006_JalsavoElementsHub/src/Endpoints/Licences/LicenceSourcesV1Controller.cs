/*
 * Lists, adds and removes the file or directory paths that a LicenceSourceRegistry watches for
 * licence tokens. Registering and unregistering both pass the request path through TryNormalize
 * and then act only on the normalized string. Listing and registering both build their answers
 * with ToDto, which checks the disk and counts tokens at the time of the request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.Licensing;
using Jalsavo.ElementsHub.Endpoints.Licences.Satellite;

namespace Jalsavo.ElementsHub.Endpoints.Licences;

/// <summary>
/// Inspects and orchestrates licence tokens from outside the Hub.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("Licences")]
[Route("v{version:apiVersion}/licence-sources")]
public class LicenceSourcesV1Controller : ControllerBase
{
    private readonly LicenceSourceRegistry _registry;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="registry"></param>
    public LicenceSourcesV1Controller(LicenceSourceRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Retrieves the absolute path of every licence source that's currently registered.
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<LicenceSourceV1Dto>), 200, "application/json")]
    [Log, ErrorResponse]
    public ActionResult<IEnumerable<LicenceSourceV1Dto>> GetSources()
        => Ok(_registry.GetSources().Select(ToDto));

    /// <summary>
    /// Watches a file or directory for licence tokens, at runtime.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpPut]
    [ProducesResponseType(typeof(LicenceSourceV1Dto), 200, "application/json")]
    [ProducesResponseType(400)]
    [Log, ErrorResponse]
    public ActionResult<LicenceSourceV1Dto> RegisterSource([FromBody] RegisterLicenceSourceRequestV1Dto request)
    {
        // Normalization runs first, so a path that TryNormalize rejects gets the "not a valid
        // path" error even when it is also relative.
        if (!LicenceSourceRegistry.TryNormalize(request.Path, out string normalized))
            return new ApiBadRequest(ErrorCodes.E61LicenceSourcePathInvalid, $"\"{request.Path}\" is not a valid path.");

        // This check uses the trimmed request text rather than the normalized form, so a relative
        // path is refused even when it normalized successfully.
        if (!Path.IsPathFullyQualified(request.Path.Trim()))
            return new ApiBadRequest(ErrorCodes.E61LicenceSourcePathInvalid, $"\"{request.Path}\" is not an absolute path.");

        _registry.Add(normalized);

        // The response reports the normalized path, which may differ from the text the caller
        // sent.
        return Ok(ToDto(normalized));
    }

    /// <summary>
    /// Stops watching a file or directory.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [HttpDelete]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [Log, ErrorResponse]
    public IActionResult UnregisterSource([FromBody] RegisterLicenceSourceRequestV1Dto request)
    {
        if (!LicenceSourceRegistry.TryNormalize(request.Path, out string normalized))
            return new ApiBadRequest(ErrorCodes.E61LicenceSourcePathInvalid, $"\"{request.Path}\" is not a valid path.");

        // Unlike registration, no absolute-path check is made here. A false result from Remove is
        // reported as 404 with E62.
        if (!_registry.Remove(normalized))
            return new ApiNotFound(ErrorCodes.E62LicenceSourceNotRegistered, $"Licence source \"{request.Path}\" is not registered.");

        return NoContent();
    }

    /// <summary>
    /// Exists is true when either a file or a directory is found at the path. Exists and TokenCount
    /// are both read on each call.
    /// </summary>
    private LicenceSourceV1Dto ToDto(string path)
        => new()
        {
            Path = path,
            Exists = global::System.IO.File.Exists(path) || Directory.Exists(path),
            TokenCount = _registry.CountTokens(path)
        };
}
