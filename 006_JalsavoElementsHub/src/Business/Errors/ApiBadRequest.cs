/*
 * Builds a 400 Bad Request result whose body comes from ErrorResponseHelper.CreateError, from
 * either an ErrorCodes value or a ready string code.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    public class ApiBadRequest:BadRequestObjectResult
    {
       /// <summary>
       /// The enum code is passed through ErrorHelpers.ExtractErrorNumber first, and the base type
       /// supplies the 400 status.
       /// </summary>
       public ApiBadRequest(ErrorCodes errorCode, object value)
                : base(ErrorResponseHelper.CreateError(HttpStatusCode.BadRequest, ErrorHelpers.ExtractErrorNumber(errorCode), value))
            { }
        public ApiBadRequest(string errorCode, object value)
                : base(ErrorResponseHelper.CreateError(HttpStatusCode.BadRequest, errorCode, value))
            { }
    }
}
