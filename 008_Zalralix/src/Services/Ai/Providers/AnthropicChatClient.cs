/*
 * Adapts the Anthropic messages API to the Microsoft.Extensions.AI chat client interface, with the
 * non-streaming call built on the streaming one. On the way out, BuildParameters folds every
 * system message into one system string, ConvertMessage maps each content item to an Anthropic
 * content block, and ConvertTool turns function declarations into tool definitions. On the way in,
 * stream events are tracked by content block index. Tool-call arguments and thinking text build up
 * in pending objects until their block stops, and every update carries one id for the whole
 * response. Redacted thinking is tagged with a marker property so ConvertMessage can send it back
 * in its redacted form.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Models.Messages;
using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Providers;

/// <summary>
/// Minimal <see cref="IChatClient" /> adapter over the Anthropic SDK.
/// </summary>
/// <remarks>
/// Covers what this code base needs: user/assistant/system messages, tool
/// definitions and streamed text.
/// </remarks>
public sealed class AnthropicChatClient: IChatClient
{
    /// <summary>
    /// Used only when the options give no MaxOutputTokens.
    /// </summary>
    private const int DefaultMaxTokens = 64000;
    /// <summary>
    /// Marks a reasoning item as redacted thinking. Signed thinking also keeps its payload in
    /// ProtectedData, so this key is the only way ConvertMessage can tell the two apart.
    /// </summary>
    private const string RedactedThinkingKey = "anthropic.redacted_thinking";

    private readonly AnthropicClient _client;
    private readonly ChatClientMetadata _metadata;
    /// <summary>
    /// Fallback model for requests whose options carry no ModelId.
    /// </summary>
    private string _model;

    public AnthropicChatClient(string apiKey, string model)
    {
        _model = model;
        _client = new AnthropicClient
                  {
                      ApiKey = apiKey
                  };
        // Built once from the constructor's model, so a per-call ModelId override is not reflected
        // in the metadata.
        _metadata = new ChatClientMetadata("anthropic", new Uri("https://api.anthropic.com"), _model);
    }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Drains the stream and merges the updates. They all share one MessageId, so the merge
        // yields a single assistant message.
        return await GetStreamingResponseAsync(messages, options, cancellationToken).ToChatResponseAsync(cancellationToken);
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        MessageCreateParams parameters = BuildParameters(messages, options);

        // A single id per call, used as both response id and message id on every update below.
        string responseId = Guid.NewGuid().ToString("N");
        // Delta and stop events name their block only by index, so partial tool calls and thinking
        // are keyed by that index until the matching stop event.
        var pendingCalls = new Dictionary<long, PendingToolCall>();
        var pendingThinking = new Dictionary<long, PendingThinking>();

        await using var enumerator =
            _client.Messages.CreateStreaming(parameters).WithCancellation(cancellationToken).GetAsyncEnumerator();

        while (await enumerator.MoveNextAsync())
        {
            RawMessageStreamEvent streamEvent = enumerator.Current;

            // Text blocks need no tracking at start, because their deltas are emitted as soon as
            // they arrive.
            if (streamEvent.TryPickContentBlockStart(out RawContentBlockStartEvent? start))
            {
                if (start.ContentBlock.TryPickToolUse(out ToolUseBlock? toolUse))
                {
                    pendingCalls[start.Index] = new PendingToolCall(toolUse.ID, toolUse.Name);
                }
                else if (start.ContentBlock.TryPickThinking(out ThinkingBlock? _))
                {
                    pendingThinking[start.Index] = new PendingThinking();
                }
                else if (start.ContentBlock.TryPickRedactedThinking(out RedactedThinkingBlock? redacted))
                {
                    // Redacted thinking arrives whole in the start event and is emitted at once
                    // rather than buffered.
                    yield return Update(responseId, RedactedThinking(redacted.Data));
                }

                continue;
            }

            if (streamEvent.TryPickContentBlockDelta(out var delta))
            {
                // Empty text deltas are skipped, so no update carries blank text.
                if (delta.Delta.TryPickText(out TextDelta? text) && !string.IsNullOrEmpty(text.Text))
                {
                    yield return Update(responseId, new TextContent(text.Text));
                    continue;
                }

                // Input JSON comes in fragments that are only parseable once joined, so they are
                // buffered. A delta for an index with no pending entry is ignored.
                if (delta.Delta.TryPickInputJson(out InputJsonDelta? input) && pendingCalls.TryGetValue(delta.Index, out PendingToolCall? call))
                {
                    call.Arguments.Append(input.PartialJson);
                }
                else if (delta.Delta.TryPickThinking(out ThinkingDelta? thinking) && pendingThinking.TryGetValue(delta.Index, out PendingThinking? pending))
                {
                    pending.Text.Append(thinking.Thinking);
                }
                else if (delta.Delta.TryPickSignature(out SignatureDelta? signature) && pendingThinking.TryGetValue(delta.Index, out PendingThinking? pendingSignature))
                {
                    // Replaces any earlier value, so the last signature delta for a block wins.
                    pendingSignature.Signature = signature.Signature;
                }

                continue;
            }

            if (streamEvent.TryPickContentBlockStop(out RawContentBlockStopEvent? stop))
            {
                // A tool call is parsed and emitted only here, after all its argument fragments
                // have arrived. Stops for text blocks match neither dictionary and produce
                // nothing.
                if (pendingCalls.Remove(stop.Index, out PendingToolCall? completed))
                {
                    yield return Update(responseId, completed.ToFunctionCall());
                }
                else if (pendingThinking.Remove(stop.Index, out PendingThinking? thought))
                {
                    // Thinking blocks must be replayed verbatim, including the
                    // signature, when the conversation history is sent back.
                    yield return Update(responseId, thought.ToReasoning());
                }

                continue;
            }

            // The message delta event carries the stop reason and the output token count, so both
            // go out on one final update. No input token count is set here.
            if (streamEvent.TryPickDelta(out RawMessageDeltaEvent? end))
            {
                ChatResponseUpdate final = Update(responseId,
                                                  new UsageContent(new UsageDetails
                                                                   {
                                                                       OutputTokenCount = end.Usage?.OutputTokens
                                                                   }));
                // The SDK stop reason is turned into its string form for MapFinishReason.
                final.FinishReason = MapFinishReason(end.Delta?.StopReason?.ToString());

                yield return final;
            }
        }
    }

    public object? GetService(
        System.Type serviceType,
        object? serviceKey = null)
    {
        // Keyed lookups are not supported, so any key gives null.
        if (serviceKey is not null)
        {
            return null;
        }

        if (serviceType == typeof(ChatClientMetadata))
        {
            return _metadata;
        }

        // Returns this instance for IChatClient, for this class or for any other type it
        // implements.
        return serviceType.IsInstanceOfType(this) ? this : null;
    }

    public void Dispose()
    {
    }

    private MessageCreateParams BuildParameters(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options)
    {
        // The system prompt starts from options.Instructions, and each system message is added
        // after a line break. With instructions "A" and a system message "B" it becomes "A", a
        // line break, then "B". With no instructions it begins with a line break.
        var systemOutput = new StringBuilder(options?.Instructions ?? string.Empty);
        var parameters = new List<MessageParam>();
        // Only AIFunctionDeclaration tools are converted, and any other tool type is dropped.
        var tools = options?.Tools?.OfType<AIFunctionDeclaration>().Select(ConvertTool).ToList();

        foreach (ChatMessage message in messages)
        {
            if (message.Role == ChatRole.System)
            {
                systemOutput.AppendLine().Append(message.Text);
                continue;
            }

            // Null means the message had no content that maps to a block, and such messages are
            // left out of the request.
            MessageParam? converted = ConvertMessage(message);
            if (converted is not null)
            {
                parameters.Add(converted);
            }
        }

        // System and Tools are sent as null when empty. Every request asks for ephemeral caching.
        return new()
               {
                   Model = options?.ModelId ?? _model,
                   MaxTokens = options?.MaxOutputTokens ?? DefaultMaxTokens,
                   Messages = parameters,
                   Temperature = options?.Temperature,
                   System = systemOutput.Length > 0 ? (MessageCreateParamsSystem)systemOutput.ToString() : null,
                   Tools = tools is { Count: > 0 } ? tools : null,
                   CacheControl = new CacheControlEphemeral()
               };
    }

    private static MessageParam? ConvertMessage(
        ChatMessage message)
    {
        var blocks = new List<ContentBlockParam>();

        foreach (AIContent content in message.Contents)
        {
            switch (content)
            {
                // This case must come before the signed-thinking case, because redacted items also
                // have non-empty ProtectedData and would otherwise be sent as thinking. Reasoning
                // with no ProtectedData matches no case and is dropped.
                case TextReasoningContent { ProtectedData: { Length: > 0 } data } reasoning when
                    reasoning.AdditionalProperties?.ContainsKey(RedactedThinkingKey) == true:
                    blocks.Add(new RedactedThinkingBlockParam
                               {
                                   Data = data
                               });
                    break;

                case TextReasoningContent { ProtectedData: { Length: > 0 } signature } reasoning:
                    blocks.Add(new ThinkingBlockParam
                               {
                                   Thinking = reasoning.Text,
                                   Signature = signature
                               });
                    break;

                // Empty text and content types not listed here add no block.
                case TextContent { Text: { Length: > 0 } completeText }:
                    blocks.Add(new TextBlockParam
                               {
                                   Text = completeText
                               });
                    break;

                case FunctionCallContent functionCall:
                    blocks.Add(new ToolUseBlockParam
                               {
                                   ID = functionCall.CallId,
                                   Name = functionCall.Name,
                                   Input = SerializeArguments(functionCall.Arguments)
                               });
                    break;

                case FunctionResultContent functionResult:
                    // A result with an exception is flagged as an error, and its message becomes
                    // the content through SerializeResult.
                    blocks.Add(new ToolResultBlockParam(functionResult.CallId)
                               {
                                   Content = new(SerializeResult(functionResult)),
                                   IsError = functionResult.Exception is not null
                               });
                    break;
            }
        }

        return blocks.Count == 0
                   ? null
                   : new()
                     {
                         Role = message.Role == ChatRole.Assistant ? Role.Assistant : Role.User,
                         Content = new(blocks)
                     };
    }

    private static ToolUnion ConvertTool(
        AIFunctionDeclaration function)
    {
        // The SDK wraps the raw JSON schema here. Make sure the two keys it
        // checks for are present rather than managing its schema objects.
        var schema = new Dictionary<string, JsonElement>();

        // Top-level schema keys are copied, and Clone lets each value outlive the caller's JSON
        // document.
        foreach (JsonProperty property in function.JsonSchema.EnumerateObject())
        {
            schema[property.Name] = property.Value.Clone();
        }

        // TryAdd keeps any type or properties the caller's schema already has.
        schema.TryAdd("type", JsonSerializer.SerializeToElement("object"));
        schema.TryAdd("properties", JsonSerializer.SerializeToElement(new Dictionary<string, object?>()));

        return new(new Tool
                   {
                       Name = function.Name,
                       Description = function.Description,
                       InputSchema = InputSchema.FromRawUnchecked(schema)
                   });
    }

    private static IReadOnlyDictionary<string, JsonElement> SerializeArguments(
        IDictionary<string, object?>? arguments)
    {
        var output = new Dictionary<string, JsonElement>();

        if (arguments is null)
        {
            return output;
        }

        foreach ((string name, object? value) in arguments)
        {
            // JsonElement values pass through unchanged, such as arguments parsed by
            // ToFunctionCall. Other values are serialized.
            output[name] = value is JsonElement element ? element : JsonSerializer.SerializeToElement(value);
        }

        return output;
    }

    private static string SerializeResult(
        FunctionResultContent result)
    {
        if (result.Exception is not null)
        {
            // Only the exception message is sent back to the model.
            return result.Exception.Message;
        }

        // A null result becomes the literal text null, a string is sent without JSON quoting, and
        // any other value is sent as JSON.
        return result.Result switch
               {
                   null => "null",
                   string text => text,
                   JsonElement element => element.GetRawText(),
                   { } value => JsonSerializer.Serialize(value)
               };
    }

    private static ChatFinishReason? MapFinishReason(
        string? stopReason)
    {
        // Any other non-empty reason maps to Stop, for example "end_turn".
        return stopReason switch
               {
                   "tool_use" => ChatFinishReason.ToolCalls,
                   "max_tokens" => ChatFinishReason.Length,
                   "refusal" => ChatFinishReason.ContentFilter,
                   null or "" => null,
                   _ => ChatFinishReason.Stop
               };
    }

    private static ChatResponseUpdate Update(string responseId, AIContent content)
    {
        return new(ChatRole.Assistant, [content])
               {
                   ResponseId = responseId,
                   MessageId = responseId
               };
    }

    private static TextReasoningContent RedactedThinking(string data)
    {
        // Redacted thinking has no readable text. Its opaque data goes in ProtectedData, with the
        // marker that ConvertMessage checks.
        return new(string.Empty)
               {
                   ProtectedData = data,
                   AdditionalProperties = new()
                                          {
                                              [RedactedThinkingKey] = true
                                          }
               };
    }

    private sealed class PendingToolCall(
        string id,
        string name)
    {
        public StringBuilder Arguments { get; } = new();

        public FunctionCallContent ToFunctionCall()
        {
            // A tool with no argument fragments parses as "{}". With object as the value type,
            // System.Text.Json yields JsonElement values, which SerializeArguments passes through
            // on replay.
            Dictionary<string, object?> arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(Arguments.Length == 0 ? "{}" : Arguments.ToString()) ?? [];
            return new(id, name, arguments);
        }
    }

    private sealed class PendingThinking
    {
        public StringBuilder Text { get; } = new();
        public string? Signature { get; set; }

        public TextReasoningContent ToReasoning()
        {
            // If no signature delta arrived, ProtectedData stays null, and ConvertMessage will not
            // replay this reasoning.
            return new(Text.ToString()) { ProtectedData = Signature };
        }
    }
}
