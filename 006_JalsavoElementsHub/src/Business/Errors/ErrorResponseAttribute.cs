using System.Reflection;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Jalsavo.ElementsHub.Business.Errors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ErrorResponseAttribute : Attribute, IAsyncExceptionFilter, IAsyncActionFilter
    {
        public ErrorResponseAttribute()
        {
        }

        /// <summary>
        /// Documents an error code the action can answer with.
        /// </summary>
        public ErrorResponseAttribute(ErrorCodes errorCode)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes? ErrorCode { get; }

        public string? Description { get; set; }

        /// <summary>
        /// Passes straight through so the attribute only affects exception handling.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            await next();
        }

        public Task OnExceptionAsync(ExceptionContext context)
        {
            // Check if action returns IActionResult, IActionResult<T>, ActionResult, ActionResult<T>,
            // or Task variants of those. For anything else (e.g. JsonResult, plain T), keep the existing
            // status-code fallback so non-conforming return types still surface a meaningful 500.
            if ((context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo.ReturnType is not { } returnType
                || !(IsActionResult(returnType) || IsTaskOfActionResult(returnType)))
            {
                return Task.CompletedTask;
            }

            // Marking the exception handled stops it propagating once the uniform error body is
            // set.
            context.Result = ErrorResponseHelper.CreateErrorResponse(context.Exception);
            context.ExceptionHandled = true;
            return Task.CompletedTask;
        }

        private static bool IsActionResult(Type type) =>
            type == typeof(IActionResult) ||
            (type.IsGenericType && type.GetGenericTypeDefinition().Name == "IActionResult`1") ||
            type == typeof(ActionResult) ||
            (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ActionResult<>));

        private static bool IsTaskOfActionResult(Type type)
        {
            // ValueTask and non-generic Task are not matched, so such actions keep the default
            // handling.
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Task<>)) return false;
            var innerType = type.GetGenericArguments()[0];
            return IsActionResult(innerType);
        }
    }
}
