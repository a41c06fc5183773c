using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Zalralix.Services.Intents;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Mcp;

/// <summary>
/// The one place the MCP rights are enforced: on every request and for every tool.
/// </summary>
internal static class McpRequestGuard
{
    /// <summary>
    /// Host names a request may carry, and origins a browser may announce. Comparison ignores case;
    /// "[::1]" is the bracketed form Uri and the Host header use, and "::1" is the bare one.
    /// </summary>
    private static readonly HashSet<string> LoopbackHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "127.0.0.1", "localhost", "[::1]", "::1"
    };

    // The middleware turns every refusal into a warning; anything that retries -- and the cloud
    // bridge does poll on 401 -- would otherwise fill the log faster than anyone reads it.
    private static long _lastRefusalLog;

    /// <summary>
    /// Sent both as the 401 body and as the MCP error when no key is attached to the user, so
    /// callers see the same instruction either way.
    /// </summary>
    public const string MissingKey = "Zalralix needs an MCP key: create one under Settings > MCP Server " +
                                     "and send it as the header 'Authorization: Bearer <key>'.";

    /// <summary>
    /// Order matters: the host and origin checks run before the key lookup, so a rebinding page or
    /// a browser never gets as far as testing keys.
    /// </summary>
    public static RequestDelegate Middleware(RequestDelegate next, McpAccess access, int port)
    {
        return async context =>
        {
            var request = context.Request;

            // A name server resolving us somewhere else is the DNS-rebinding trick.
            if (!LoopbackHosts.Contains(request.Host.Host) || (request.Host.Port is { } hostPort && hostPort != port))
            {
                await Refuse(context, StatusCodes.Status403Forbidden, $"Host '{request.Host}' is not this computer.");
                return;
            }

            // A browser announces itself; curl, the cloud bridge and the Port-agent send nothing.
            var origin = request.Headers.Origin;
            // No Origin header passes; if any is present, every value must be an http or https
            // loopback origin, so one foreign value refuses the request.
            if (origin.Count > 0 && !origin.All(IsLoopbackOrigin))
            {
                await Refuse(context, StatusCodes.Status403Forbidden,
                    $"Origin '{origin}' is not allowed: Zalralix answers programs on this computer only, not web pages.");
                return;
            }

            // A null key covers both an absent header and an unknown key; the two get the same
            // 401.
            var key = access.Authenticate(request.Headers.Authorization);
            if (key is null)
            {
                // Tells clients which scheme to retry with, as a 401 is expected to.
                context.Response.Headers.WWWAuthenticate = "Bearer realm=\"Zalralix\"";
                await Refuse(context, StatusCodes.Status401Unauthorized, MissingKey);
                return;
            }

            // Later MCP filters find the key again through this principal, via KeyOf.
            context.User = McpAccess.Principal(key);
            await next(context);
        };
    }

    private static bool IsLoopbackOrigin(string origin)
    {
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && LoopbackHosts.Contains(uri.Host);
    }

    /// <summary>Warns on a refusal, but rate-limited.</summary>
    private static async Task Refuse(HttpContext context, int status, string reason)
    {
        var now = Environment.TickCount64;
        // TickCount64 is milliseconds, so at most one warning per 10 seconds is logged. Two
        // threads can both pass the read before either exchanges, so an occasional second line is
        // possible.
        if (now - Interlocked.Read(ref _lastRefusalLog) > 10_000)
        {
            Interlocked.Exchange(ref _lastRefusalLog, now);
            RLog.Warning("MCP request refused ({Status}): {Reason}", status, reason);
        }

        // The status and body are written on every refusal; only the log line is throttled.
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(reason);
    }

    /// <summary>
    /// The right a tool needs, or <c>null</c> when any caller may use it.
    /// "get_server_info" sits outside every right on purpose: it says where the files are, so no
    /// key may be switched off that. Everything else must be declared on its <c>intent</c>.
    /// </summary>
    public static IntentRight? RightOf(string tool, IReadOnlyDictionary<string, IntentRight> intentRights)
    {
        if (tool == ServerInfoTool)
        {
            return null;
        }

        // A tool without a declared right, or a null map, falls back to Read, so an undeclared
        // tool is never open to a key without Read.
        return intentRights is not null && intentRights.TryGetValue(tool, out var right) ? right : IntentRight.Read;
    }

    public const string ServerInfoTool = "get_server_info";

    /// <summary>Hides what the key's rights switch off, and records who is asking for which tools.</summary>
    public static McpRequestFilter<ListToolsRequestParams, ListToolsResult> ListFilter(
        McpAccess access, IReadOnlyDictionary<string, IntentRight> intentRights)
    {
        return next => async (request, cancellationToken) =>
        {
            var result = await next(request, cancellationToken);
            // Listing tools counts as the session introducing itself, whether or not a key is
            // found.
            access.Introduced(request.Server.SessionId);

            var key = access.KeyOf(request.User);
            if (key is not null)
            {
                // A tool is listed only when the key has its right set to something other than Off;
                // Ask still lists it.
                result.Tools = result.Tools.Where(tool => MissingRight(key, RightOf(tool.Name, intentRights)) is null).ToList();
            }

            return result;
        };
    }

    /// <summary>Refuses a tool the key's rights do not allow, and reports how every call ends.</summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> CallFilter(
        McpAccess access, IReadOnlyDictionary<string, IntentRight> intentRights)
    {
        return next => async (request, cancellationToken) =>
        {
            var tool = request.Params?.Name ?? "?";
            // The middleware sets a principal on every admitted request, so a missing key here
            // means the filter ran without it and the call is refused.
            var key = access.KeyOf(request.User)
                ?? throw new McpException(MissingKey);

            var right = RightOf(tool, intentRights);
            if (MissingRight(key, right) is { } missing)
            {
                access.Record(key, tool, "refused", $"right '{missing}' off");
                throw new McpException($"The key '{key.Name}' does not have the right '{missing}' that '{tool}' needs; " +
                                       "switch it on for the key under Settings > MCP Server.");
            }

            try
            {
                var result = await next(request, cancellationToken);
                // Only the destructive rights attach the tool's summary and output to the record,
                // so the events list shows what was removed or switched.
                var (outcome, note) = Outcome(result, withSummary: right is
                    IntentRight.Delete or IntentRight.SwitchDatabase);
                access.Record(key, tool, outcome, note);
                return result;
            }
            catch (Exception cause) when (cause is not OperationCanceledException)
            {
                access.Record(key, tool, "error", cause.Message);
                throw;
            }
        };
    }

    /// <summary>
    /// Hides the resources from a key that lacks the right to read.
    /// </summary>
    public static McpRequestFilter<ListResourcesRequestParams, ListResourcesResult> ListResourcesFilter(McpAccess access)
        => next => async (request, cancellationToken) =>
        {
            var result = await next(request, cancellationToken);
            var key = access.KeyOf(request.User);
            // A null key and a key without Read both get an empty list.
            if (key?.Rights is not { Read: true })
            {
                // Offering what cannot be read only invites a refusal.
                result.Resources = new List<Resource>();
            }

            return result;
        };

    public static McpRequestFilter<ListResourceTemplatesRequestParams, ListResourceTemplatesResult> ListResourceTemplatesFilter(McpAccess access)
        => next => async (request, cancellationToken) =>
        {
            var result = await next(request, cancellationToken);
            var key = access.KeyOf(request.User);
            if (key?.Rights is not { Read: true })
            {
                // Same rule as the resource list: templates are hidden unless the key may read.
                result.ResourceTemplates = new List<ResourceTemplate>();
            }

            return result;
        };

    public static McpRequestFilter<ReadResourceRequestParams, ReadResourceResult> ReadResourceFilter(McpAccess access)
        => next => async (request, cancellationToken) =>
        {
            var key = access.KeyOf(request.User)
                ?? throw new McpException(MissingKey);

            // Reading a resource needs only Read, whatever the URI.
            if (!key.Rights.Read)
            {
                var uri = request.Params?.Uri ?? "?";
                access.Record(key, uri, "refused", $"right '{IntentCallerRights.NameOf(IntentRight.Read)}' off");
                throw new McpException($"The key '{key.Name}' does not have the right '{nameof(IntentRight.Read)}' " +
                                       $"that '{uri}' needs; switch it on for the key under Settings > MCP Server.");
            }

            return await next(request, cancellationToken);
        };

    /// <summary>The name of the right the key lacks for a request, or <c>null</c> when it has it.</summary>
    private static string? MissingRight(McpStoredKey key, IntentRight? right)
    {
        // A null right means the tool is open to all, so nothing is missing.
        return right is { } needed && key.Rights.For(needed) == IntentPermission.Off ? IntentCallerRights.NameOf(needed) : null;
    }

    /// <summary>
    /// What an intent-backed tool reported, read back off the result. A whitelisted tool answers
    /// denials and refusals as ordinary results; labelling those "ok" is how the events tabs came
    /// to show success for a request that did nothing.
    /// </summary>
    private static (string Outcome, string? Note) Outcome(CallToolResult result, bool withSummary = false)
    {
        // Only the first text block is inspected; a verdict must be a JSON object beginning with
        // '{', with a string "outcome".
        var text = result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text;
        if (text is not null && text.StartsWith('{'))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(text);
                if (document.RootElement.TryGetProperty("outcome", out var outcome)
                    && outcome.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var note = document.RootElement.TryGetProperty("reason", out var reason)
                        && reason.ValueKind == System.Text.Json.JsonValueKind.String
                            ? reason.GetString()
                            : null;
                    // A "reason" wins; the summary is used only when there is none and the caller
                    // asked for it. For example, summary "2 removed" and output {"ids":[1,2]} give
                    // the note "2 removed {"ids":[1,2]}".
                    if (note is null && withSummary
                        && document.RootElement.TryGetProperty("summary", out var summary)
                        && summary.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        note = summary.GetString();
                        if (document.RootElement.TryGetProperty("output", out var received)
                            && received.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            note += " " + received.GetRawText();
                        }
                    }

                    return (outcome.GetString()!, note);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Not a verdict after all: label the call by whether the tool reported an error.
            }
        }

        // IsError is nullable; only an explicit true counts as an error.
        return (result.IsError == true ? "error" : "ok", null);
    }
}
