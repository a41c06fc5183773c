using System;
using System.Threading;
using Microsoft.AspNetCore.Builder;

namespace Jalsavo.ElementsHub.Base.Aspects;

/// <summary>
/// Per-request logging marker. Requests from the local control panel would otherwise clutter the
/// server log without telling you anything new.
///
/// Every request the control panel sends carries an
/// <c>X-ElementsHub-Client: control-panel</c> header; this type records
/// that fact with a <see cref="UseQuietLocalClientRequests(IApplicationBuilder)"/> middleware,
/// then exposes the result via <see cref="IsQuiet"/>.
///
/// <see cref="IsQuiet"/> is an <see cref="AsyncLocal{T}"/>, so it is carried through the ASP.NET async pipeline and is therefore visible to
/// the [Log] aspect's execution logging.
/// </summary>
internal static class RequestLogScope
{
    /// <summary>
    /// AsyncLocal keeps each request's flag separate from concurrent requests.
    /// </summary>
    private static readonly AsyncLocal<bool> _quiet = new AsyncLocal<bool>();

    /// <summary>
    /// <c>true</c> when the current request came from the local control panel client.
    /// </summary>
    public static bool IsQuiet => _quiet.Value;

    /// <summary>
    /// Registers middleware that marks requests from the control panel as quiet.
    /// </summary>
    public static IApplicationBuilder UseQuietLocalClientRequests(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // Only the exact, case-sensitive value "control-panel" counts. A missing header or any
            // other value is not quiet.
            bool quiet =
                context.Request.Headers.TryGetValue("X-ElementsHub-Client", out var clientHeader)
                && clientHeader == "control-panel";

            // Written on every request, including false, so the flag never carries over from an
            // earlier value in the same flow. Code awaited inside next() sees it.
            _quiet.Value = quiet;

            await next();
        });
    }
}
