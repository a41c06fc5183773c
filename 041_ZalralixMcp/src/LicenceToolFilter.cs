using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Zalralix.Services;

namespace Zalralix.Mcp;

/// <summary>
/// Refuses a tool call while no licence stands, except for the tools named as always allowed.
/// </summary>
internal static class LicenceToolFilter
{
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> For(IZalralixLicence licence, HashSet<string> allowed)
        => next => async (request, cancellationToken) =>
        {
            if (!allowed.Contains(request.Params?.Name ?? "") && !await licence.IsUnlocked())
            {
                throw new McpException(ZalralixLicence.RequiredMessage);
            }

            return await next(request, cancellationToken);
        };
}
