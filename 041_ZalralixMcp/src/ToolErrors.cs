using System;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

/// <summary>
///     What a tool failure looks like from outside: the message, as an MCP error. Without this
///     every exception goes out as a generic error, and the client shows its own opaque
///     wrapper instead of the reason.
/// </summary>
internal static class ToolErrors
{
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Filter(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next)
    {
        return async (request, cancellationToken) =>
        {
            try
            {
                // Passes through unchanged when the tool succeeds.
                return await next(request, cancellationToken);
            }
            catch (McpException ex)
            {
                // Policy denials: logged, so a blocked call leaves a trace beyond the client error.
                RLog.Info("MCP tool {Tool} refused: {Reason}", request.Params?.Name ?? "?", ex.Message);
                // Re-thrown as is, so the denial text reaches the client unchanged.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other fault goes out with its message; the exception goes to the log.
                RLog.Warning(ex, "MCP tool {Tool} failed", request.Params?.Name ?? "?");
                // The original exception is kept as inner exception; the client sees only its
                // message.
                throw new McpException(ex.Message, ex);
            }
        };
    }
}
