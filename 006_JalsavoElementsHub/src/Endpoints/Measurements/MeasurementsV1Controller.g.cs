using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.Sdk.Porter.Business;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Net;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using System;

#nullable enable

namespace Jalsavo.ElementsHub.Endpoints.Measurements;

/// <summary>
///     Operations to decode rae files.
/// </summary>
[Microsoft.AspNetCore.Mvc.ApiController]
[ApiVersion("1.0")]
[Tags("Measurements")]
[Microsoft.AspNetCore.Mvc.Route("v{version:apiVersion}/measurements")]
public class MeasurementsV1Controller : Microsoft.AspNetCore.Mvc.ControllerBase
{
    private readonly RaeFileImporter _raeFileImporter;
    private readonly ILogger<MeasurementsV1Controller> _logger;

    /// <summary>
    ///     Initializes a new instance of the <see cref="MeasurementsV1Controller"/> class.
    /// </summary>
    /// <param name="raeFileImporter">The RAE file importer.</param>
    /// <param name="logger">The logger.</param>
    public MeasurementsV1Controller(RaeFileImporter raeFileImporter, ILogger<MeasurementsV1Controller> logger)
    {
        _raeFileImporter = raeFileImporter;
        _logger = logger;
    }

    /// <summary>
    ///     Decodes a RAE file and returns the measurements.
    /// </summary>
    /// <param name="file">The RAE file.</param>
    /// <returns>The decoded measurements.</returns>
    [Microsoft.AspNetCore.Mvc.HttpPost("decode")]
    [ProducesResponseType<DecodedMeasurementResponse>((int) global::System.Net.HttpStatusCode.OK)]
    [ProducesResponseType((int) global::System.Net.HttpStatusCode.BadRequest)]
    [ErrorResponse]
    [Log]
    public async Task<Microsoft.AspNetCore.Mvc.ActionResult> DecodeRaeFile(Microsoft.AspNetCore.Http.IFormFile file)
    {
        if (file == null || file.Length == 0)
            return BadRequest(new {Uuid = "No file uploaded"});

        try
        {
            using var memoryStream = new global::System.IO.MemoryStream();
            await file.CopyToAsync(memoryStream);
            var fileBytes = memoryStream.ToArray();

            _logger.LogInformation("Decoding RAE file: {FileName}, Size: {Size} bytes",
                file.FileName, fileBytes.Length);

            var importResult = await _raeFileImporter.ImportMeasurementsFromByteArray(fileBytes);

            var response = new DecodedMeasurementResponse
            {
                FileName = file.FileName,
                FileSize = fileBytes.Length,
                ImportResults = importResult.Results.Select(result => new ImportResultV1Dto
                {
                    MeasurementIdentifier = result.MeasurementIdentifier,
                    Successful = result.Successful,
                    ErrorMessage = result.ErrorMessage ?? result.Exception?.Message
                }).ToList(),
                Measurements = importResult.Measurements.ToList()
            };

            _logger.LogInformation("Successfully decoded RAE file. Found {Count} measurements",
                importResult.Measurements.Count);

            return Ok(response);
        }
        catch (global::System.Exception ex) when (ex is global::System.IO.IOException or global::System.ArgumentException or PeterO.Cbor.CBORException or global::System.IO.InvalidDataException)
        {
            _logger.LogError(ex, "Failed to decode RAE file: {FileName}", file.FileName);
            return BadRequest(new {Uuid = "Invalid RAE file: " + ex.Message});
        }
        catch (global::System.Exception ex)
        {
            _logger.LogError(ex, "Error decoding RAE file: {FileName}", file.FileName);
            return StatusCode(500, new
            {
                Uuid = "An error occurred while decoding the file",
                Reason = ex.Message
            });
        }
    }
}
