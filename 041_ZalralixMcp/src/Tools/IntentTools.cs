/*
 * Publishes each intent in the catalog as its own MCP tool, ordered by ordinal name. Each tool's
 * input schema is the intent's schema plus two extra properties, window and requestId. InvokeAsync
 * separates these from the real parameters, builds the intent from the rest and checks the window
 * against the open navigation surfaces. It then runs the intent with cancellation tied to both the
 * request and the client's connection, and returns the result as camelCase JSON text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zalralix.Mcp.Dtos;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

// Every intent the application offers, as an MCP tool.
// The tools are generated from the catalog, so they need no edit of their own when an
// intent is added.
namespace Zalralix.Mcp.Tools;

public static class IntentTools
{
    // The two pseudo-arguments every intent tool accepts.
    public const string WindowArgument = "window";
    public const string RequestIdArgument = "requestId";

    /// <summary>
    /// Ordinal ordering makes the tool list independent of the order in which the catalog
    /// enumerates its intents.
    /// </summary>
    public static IEnumerable<McpServerTool> Create(
        IntentCatalog catalog, IIntentRunner runner, INavigationSurfaces? surfaces = null, McpAccess? access = null) =>
        catalog.Intents
            .OrderBy(descriptor => descriptor.Name, StringComparer.Ordinal)
            .Select(descriptor => new IntentTool(descriptor, catalog, runner, surfaces, access));

    // A window other than 'app' must be open right now: an unknown one would silently
    // act in the application instead. Null when the scope may be used.
    public static string? UnknownWindow(INavigationSurfaces? surfaces, string? window)
    {
        // Returns null, meaning the scope is acceptable, when there is no surfaces service, when
        // the window is blank or "app", or when an open surface matches it.
        if (surfaces is null || string.IsNullOrWhiteSpace(window) || window == "app" || surfaces.Find(window) is not null)
            return null;
        var open = surfaces.Surfaces.Select(surface => surface.Scope).ToList();
        // For example, window "w2" with open scopes "a" and "b" gives "There is no open window
        // 'w2'. Open windows: a, b; omit window to act in the application."
        return $"There is no open window '{window}'. Open windows: {(open.Count == 0 ? "none" : string.Join(", ", open))}; omit window to act in the application.";
    }

    private sealed class IntentTool : McpServerTool
    {
        /// <summary>
        /// Used both for the whole result payload and for remedy parameters, and drops null
        /// members, so an empty next list, serialized as null, disappears from the output.
        /// </summary>
        private static readonly JsonSerializerOptions ResultOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly IntentDescriptor _descriptor;
        private readonly IntentCatalog _catalog;
        private readonly IIntentRunner _runner;
        private readonly INavigationSurfaces? _surfaces;
        private readonly McpAccess? _access;

        public IntentTool(IntentDescriptor descriptor, IntentCatalog catalog, IIntentRunner runner, INavigationSurfaces? surfaces, McpAccess? access)
        {
            _access = access;
            _descriptor = descriptor;
            _catalog = catalog;
            _runner = runner;
            _surfaces = surfaces;

            var schema = IntentSchema.Of(descriptor);
            // The pseudo-arguments go into the intent's own properties object, so clients see them
            // alongside the real parameters.
            var properties = (JsonObject)schema["properties"]!;
            properties[WindowArgument] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Navigation scope of the window to act in, from list_windows. Omitted, the application.",
            };
            properties[RequestIdArgument] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Optional caller id: repeating it returns the first result instead of running again.",
            };

            // Write intents are marked destructive and not read-only, and their description gains
            // the consent note.
            var mutating = descriptor.Access == IntentAccess.Write;
            ProtocolTool = new Tool
            {
                Name = descriptor.Name,
                Title = descriptor.Title,
                Description = descriptor.Description + (mutating ? " Depending on the rights of the key, Zalralix asks the user to allow it before it runs." : ""),
                InputSchema = JsonSerializer.SerializeToElement(schema),
                Annotations = new ToolAnnotations
                {
                    Title = descriptor.Title,
                    ReadOnlyHint = !mutating,
                    DestructiveHint = mutating,
                },
            };
        }

        public override Tool ProtocolTool { get; }
        public override IReadOnlyList<object> Metadata => Array.Empty<object>();

        public override async ValueTask<CallToolResult> InvokeAsync(
            RequestContext<CallToolRequestParams> request, CancellationToken cancellationToken = default)
        {
            var provided = new JsonObject();
            string? window = null;
            string? caller = null;
            // A call without arguments is handled as an empty set, so intents with no required
            // parameters still build.
            foreach (var (argument, value) in request.Params?.Arguments ?? new Dictionary<string, JsonElement>())
            {
                // A non-string window is ignored and falls back to the application. A non-string
                // requestId is kept as raw JSON text, so the number 42 becomes "42".
                if (argument == WindowArgument) window = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                else if (argument == RequestIdArgument) caller = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                else provided[argument] = JsonNode.Parse(value.GetRawText());
            }

            IIntent intent;
            try
            {
                // Only the remaining, genuine parameters reach the catalog. The three listed
                // exception types become an "invalid" error result, and any other exception
                // propagates.
                intent = _catalog.Create(_descriptor.Name, JsonSerializer.SerializeToElement(provided));
            }
            catch (Exception error) when (error is JsonException or ArgumentException or NotSupportedException)
            {
                return Text(new { name = _descriptor.Name, outcome = "invalid", summary = error.Message }, error: true);
            }

            // The window is checked only after the parameters parse, so parameter errors are
            // reported first.
            if (IntentTools.UnknownWindow(_surfaces, window) is { } unknown)
                return Text(new { name = _descriptor.Name, outcome = "invalid", summary = unknown }, error: true);

            // When an access object exists, the run is also cancelled once the session's
            // connection token fires.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _access?.ConnectionToken(request.Server.SessionId) ?? CancellationToken.None);
            // The intent runs with external origin and "app" as the scope when no window was
            // given. The caller id serves as the request id that lets a repeated call return the
            // first result. A caller identity is attached only when the user maps to a key.
            var result = await _runner.RunAsync(
                intent,
                new IntentStart(
                    IntentOrigin.External,
                    string.IsNullOrWhiteSpace(window) ? "app" : window!,
                    caller,
                    false)
                {
                    Caller = _access?.KeyOf(request.User) is { } key ? McpAccess.Caller(key, request.Server.SessionId) : null,
                    CallerCancellation = linked.Token,
                });

            var name = result.Name;
            var outcome = result.Outcome.ToString().ToLowerInvariant();
            // A completed result with output gets the short summary "name: done.", because the
            // details travel in fields. Every other result uses its own Summary.
            var summary = result.Outcome == IntentOutcome.Completed && result.Output is { Count: > 0 }
                ? $"{result.Name}: done."
                : result.Summary();
            var reason = result.Reason;
            var fields = result.Output;
            // Each unmet prerequisite whose remedy is itself an intent becomes a suggested next
            // call, with its tool name and its properties serialized as parameters.
            var next = result.Unmet?.Select(prerequisite => prerequisite.Remedy).OfType<IIntent>().Select(
                remedy => new { name = IntentDescriptor.Of(remedy.GetType()).Name, parameters = JsonSerializer.SerializeToElement(remedy, remedy.GetType(), ResultOptions) }).ToList();
            // Only a Failed outcome sets the error flag. Invalid input is flagged earlier, and
            // other outcomes are returned as normal results.
            return Text(new { name, outcome, summary, reason, fields, next = next is { Count: > 0 } ? next : null }, error: result.Outcome == IntentOutcome.Failed);
        }

        /// <summary>
        /// Every response is a single text block holding the serialized payload.
        /// </summary>
        private static CallToolResult Text(object payload, bool error) => new()
        {
            Content = { new TextContentBlock { Text = JsonSerializer.Serialize(payload, ResultOptions) } },
            IsError = error,
        };
    }
}
