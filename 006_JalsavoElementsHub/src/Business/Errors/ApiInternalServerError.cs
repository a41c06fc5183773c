/*
 * Builds a 500 result whose body comes from ErrorResponseHelper.CreateError, with the code, the
 * message and optional details; the enum overload first passes its code through
 * ErrorHelpers.ExtractErrorNumber.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    public class ApiInternalServerError : ObjectResult
    {
        public ApiInternalServerError(ErrorCodes errorCode, object message, Dictionary<string, object>? details = null)
            : base(ErrorResponseHelper.CreateError(HttpStatusCode.InternalServerError, ErrorHelpers.ExtractErrorNumber(errorCode), message, details))
        {
            // The base ObjectResult carries no status, so without this line the response would not
            // report 500; the string overload does the same.
            StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        public ApiInternalServerError(string errorCode, object message, Dictionary<string, object>? details = null)
            : base(ErrorResponseHelper.CreateError(HttpStatusCode.InternalServerError, errorCode, message, details))
        {
            StatusCode = (int)HttpStatusCode.InternalServerError;
        }
    }
}
