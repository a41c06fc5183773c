/*
 * Builds a 404 Not Found result whose body comes from ErrorResponseHelper.CreateError;
 * NotFoundObjectResult already carries the 404 status, so none is assigned.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    public class ApiNotFound : NotFoundObjectResult
    {
        /// <summary>
        /// The enum code passes through ErrorHelpers.ExtractErrorNumber, while the string overload
        /// hands its code on unchanged.
        /// </summary>
        public ApiNotFound(ErrorCodes errorCode, object value)
                : base(ErrorResponseHelper.CreateError(HttpStatusCode.NotFound, ErrorHelpers.ExtractErrorNumber(errorCode), value))
            { }
        public ApiNotFound(string errorCode, object value)
                : base(ErrorResponseHelper.CreateError(HttpStatusCode.NotFound, errorCode, value))
            { }
    }
}
