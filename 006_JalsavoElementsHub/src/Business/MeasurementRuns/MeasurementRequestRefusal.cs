using System.Net;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Why a measurement was refused before it started, carrying its own status and error code.</summary>
public sealed record MeasurementRequestRefusal(HttpStatusCode Status, ErrorCodes Code, string Message)
{
    /// <summary>
    /// The HTTP status code and the error body are built from the same Status, so the two always
    /// agree.
    /// </summary>
    public ObjectResult ToActionResult() =>
        new(ErrorResponseHelper.CreateError(Status, ErrorHelpers.ExtractErrorNumber(Code), Message))
        {
            StatusCode = (int)Status
        };
}
