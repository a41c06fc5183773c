/*
 * Builds a 403 Forbidden result from an ErrorCodes value passed through
 * ErrorHelpers.ExtractErrorNumber, and sets the status itself because ObjectResult supplies none.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    public class ApiForbidden:ObjectResult
    {
       public ApiForbidden(ErrorCodes errorCode, object value)
                : base(ErrorResponseHelper.CreateError(HttpStatusCode.Forbidden, ErrorHelpers.ExtractErrorNumber(errorCode), value))
            {
                StatusCode = (int)HttpStatusCode.Forbidden;
            }
    }
}
