using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Windows;

/// <summary>
/// The tools one <typeparamref name="TWindow"/> type provides: its <c>[AiTool]</c> methods,
/// wired to the window the turn is aimed at.
/// </summary>
/// <remarks>
/// Because one set of tools serves every instance, each tool also takes a <c>window</c> argument
/// naming which instance to use. When it is omitted the window hosting the chat, or the only open
/// one, answers.
/// </remarks>
public sealed class AiWindowToolset<TWindow>(IAiWindowRegistry registry) : IAiToolset where TWindow : AiWindow
{
    public const string WindowParameter = "window";

    private IReadOnlyList<AiTool>? _tools;

    /// <summary>
    /// Built lazily and cached. The toolset is a singleton, so concurrent first reads may build it
    /// twice, and both results are equal.
    /// </summary>
    public IReadOnlyList<AiTool> Tools =>
        _tools ??= AiToolCatalog.FromType(typeof(TWindow), Resolve).Select(tool => tool with
        {
            Function = new WindowRoutedFunction(tool.Function, AiWindowKind.Of(typeof(TWindow)))
        }).ToList();

    /// <summary>Resolves the window a call is aimed at, per instance: several can be open.</summary>
    private AiWindow Resolve(AIFunctionArguments arguments)
    {
        // The routing argument is read from the model's arguments; a missing or null value leaves
        // the choice to the session or to the single window.
        var windowId = arguments.TryGetValue(WindowParameter, out var value) ? value?.ToString() : null;

        // The session key comes from the context, not the arguments, so the model can't spoof
        // which chat it sits in.
        return registry.Resolve(typeof(TWindow), windowId, AiToolContext.GetSessionKey(arguments));
    }

    /// <summary>
    /// Adds the <c>window</c> routing argument to the declaration the model sees, nothing else: the
    /// call still lands in the same method.
    /// </summary>
    private sealed class WindowRoutedFunction : DelegatingAIFunction
    {
        private readonly JsonElement _schema;

        public WindowRoutedFunction(AIFunction inner, AiWindowKind kind) : base(inner)
        {
            _schema = AddWindowParameter(inner.JsonSchema, kind);
            // Kind is fixed per TWindow, so every tool of one toolset carries the same suffix, for
            // example "Operates a Chart window (...)".
            Description = $"{inner.Description}\n\nOperates a {kind.DisplayName} window ({kind.Description}).";
        }

        public override string Description { get; }
        public override JsonElement JsonSchema => _schema;

        private static JsonElement AddWindowParameter(JsonElement schema, AiWindowKind kind)
        {
            // Works on a mutable copy; a schema that parses to null becomes an empty object.
            var root = JsonNode.Parse(schema.GetRawText())?.AsObject() ?? [];
            var properties = root["properties"] as JsonObject;

            if (properties == null)
            {
                properties = [];
                root["properties"] = properties;
            }

            // Overwrites any method parameter that is itself named "window", so such a parameter
            // would lose its own schema entry.
            properties[WindowParameter] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = $"Id of the {kind.DisplayName} window to act on, as listed in the application state. Omit it to use the window that hosts this chat, or the only open one.",
            };

            // Forced so that the added properties are valid even when the source schema had no
            // object type.
            root["type"] = "object";

            return JsonSerializer.SerializeToElement(root);
        }
    }
}
