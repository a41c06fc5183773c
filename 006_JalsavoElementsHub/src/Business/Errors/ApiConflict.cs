/*
 * Builds a 409 Conflict result whose body comes from ErrorResponseHelper.CreateError, with the
 * code, the message and an optional details dictionary.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    public class ApiConflict : ObjectResult
    {
        public ApiConflict(ErrorCodes errorCode, object message, Dictionary<string, object>? details = null)
            : base(ErrorResponseHelper.CreateError(HttpStatusCode.Conflict, ErrorHelpers.ExtractErrorNumber(errorCode), message, details))
        {
            // ObjectResult sets no status of its own, so the 409 is assigned here and in the
            // string overload.
            StatusCode = (int)HttpStatusCode.Conflict;
        }
        public ApiConflict(string errorCode, object message, Dictionary<string, object>? details = null)
            : base(ErrorResponseHelper.CreateError(HttpStatusCode.Conflict, errorCode, message, details))
        {
            StatusCode = (int)HttpStatusCode.Conflict;
        }
    }
}
