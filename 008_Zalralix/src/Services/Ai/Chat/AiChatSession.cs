using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Providers;
using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Ai.Presentation;
using Zalralix.Services.Ai.Windows;

namespace Zalralix.Services.Ai.Chat;

/// <summary>
/// One conversation with the assistant: the visible transcript plus the model
/// history, and the loop that runs model invocations until the model has an
/// answer. A session outlives the component that displays it, so switching
/// between windows keeps the conversation and a running turn keeps streaming.
/// </summary>
public sealed class AiChatSession(
    string key,
    IChatClientFactory clientFactory,
    IReadOnlyList<IAiToolset> toolsets,
    IAiWindowRegistry windows,
    IAiPermissionStore permissionStore): IAiPermissionPrompt, IAiToolObserver, IAiConversation, IAiPresenter
{
    /// <summary>
    /// Upper bound on model invocations per turn, so a model that keeps requesting tools cannot
    /// loop forever; when reached, the turn ends without a final answer.
    /// </summary>
    private const int MaxToolIterations = 24;
    /// <summary>
    /// Title keeps at most this many characters of the first message; a 60-character message
    /// becomes its first 48 characters, trimmed, plus an ellipsis.
    /// </summary>
    private const int TitleLength = 48;

    /// <summary>
    /// Guards only the item list, which the UI reads while a turn appends from another
    /// continuation; the model history is not covered by it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<AiChatItem> _items = [];
    private readonly List<ChatMessage> _history = [];
    private IReadOnlyDictionary<string, AiTool>? _tools;

    private CancellationTokenSource? _cancellation;
    private AssistantMessageItem? _currentAssistant;

    /// <summary>
    /// Identifies the conversation. The persisted window state stores chat
    /// windows under this key.
    /// </summary>
    public string Key { get; } = key;

    public string? Title { get; private set; }

    public bool IsBusy { get; private set; }

    public bool IsEmpty => _items.Count == 0;

    /// <summary>
    /// Fires whenever the transcript changes. Consumers are re-rendered
    /// through their own context capture; no UI type leaks in here.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<AiChatItem> Items
    {
        get
        {
            // Returns a copy so callers can enumerate while the turn keeps adding items.
            lock (_lock) return _items.ToList();
        }
    }

    /// <summary>Sends the user's message and runs the conversation until the assistant has answered.</summary>
    public async Task Send(string text)
    {
        // A second send during a running turn is ignored, so only one turn ever owns the
        // cancellation source and the history.
        if (IsBusy || string.IsNullOrWhiteSpace(text)) return;

        var message = text.Trim();

        // Only the first message of a conversation sets the title; Reset clears it so the next
        // conversation gets its own.
        Title ??= message.Length <= TitleLength
            ? message
            : message[..TitleLength].TrimEnd() + "…";

        IsBusy = true;
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;

        AddItem(new UserMessageItem(message));
        // The history gets the message with the state snapshot while the transcript shows the
        // plain text.
        _history.Add(new ChatMessage(ChatRole.User, WithApplicationState(message)));

        try
        {
            await Run(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error: nothing is added to the transcript, but waiting
            // questions, permission requests and pending tool calls are released.
            CancelPendingInteractions();
        }
        catch (Exception exception)
        {
            AddItem(new ErrorItem(exception.Message));
        }
        finally
        {
            // Runs on every outcome so a half-streamed answer stops showing as streaming before
            // IsBusy turns false.
            FinishAssistantMessage();
            IsBusy = false;
            _cancellation!.Dispose();
            _cancellation = null;
            NotifyChanged();
        }
    }

    /// <summary>Aborts the running turn and releases anything waiting for the user.</summary>
    public void Cancel() => _cancellation?.Cancel();

    /// <summary>Clears the conversation so the window can start a new one.</summary>
    public void Reset()
    {
        // Cancelling only signals the running turn; its Send still finishes afterwards and clears
        // IsBusy.
        Cancel();

        lock (_lock) _items.Clear();

        _history.Clear();
        Title = null;
        _currentAssistant = null;

        NotifyChanged();
    }

    /// <summary>
    /// Runs the model until it stops requesting tools. Every model invocation
    /// streams into an item bound to the transcript, and tool calls run
    /// through the permission gate.
    /// </summary>
    private async Task Run(CancellationToken token)
    {
        var client = await clientFactory.RequireClient();
        var gate = new AiPermissionGate(permissionStore, this);
        // The resolver may return null for a name the model invents; the gated client then skips
        // the permission check.
        var gated = new PermissionGatedChatClient(client, gate, name => Tools.GetValueOrDefault(name)!, observer: this, sessionKey: Key);

        var options = new ChatOptions
        {
            Instructions = AiSystemPrompt.Build(),
            Tools = Tools.Values.Select(tool => tool.Function).Cast<AITool>().ToList(),
            AllowMultipleToolCalls = true
        };

        for (var iteration = 0; iteration < MaxToolIterations; iteration++)
        {
            var updates = new List<ChatResponseUpdate>();

            await foreach (var update in gated.GetStreamingResponseAsync(_history, options, token))
            {
                updates.Add(update);
                AppendText(update.Text);
            }

            var response = updates.ToChatResponse();
            // The response, including tool calls and their results, must enter the history before
            // the next invocation, or the model would not see what its tools returned.
            _history.AddMessages(response);

            // Any other finish reason, including null or a length cutoff, ends the turn.
            if (response.FinishReason != ChatFinishReason.ToolCalls) break;
        }
    }

    /// <summary>
    /// Built once and cached; duplicate tool names across toolsets make ToDictionary throw on first
    /// use.
    /// </summary>
    private IReadOnlyDictionary<string, AiTool> Tools => _tools ??= toolsets.Append<IAiToolset>(new ConversationTools(this))
        .SelectMany(toolset => toolset.Tools)
        .ToDictionary(tool => tool.Name);

    /// <summary>
    /// Prefixes the user's message with the current application state, so
    /// the model always knows what's on screen without spending a tool call
    /// on it. The block lives in the history too, and each new turn carries
    /// a fresh snapshot; the visible transcript keeps the plain message.
    /// </summary>
    private string WithApplicationState(string message) => $"""
        <application_state>
        {windows.Describe(Key)}
        </application_state>

        {message}
        """;

    public void ShowChart(AiChart chart) => AddItem(new ChartItem(chart));

    public void ShowTable(AiTable table) => AddItem(new TableItem(table));

    /// <summary>Shows a question and waits for the user answering it, or skipping it with an empty answer.</summary>
    public async Task<string> Ask(string question, IReadOnlyList<string> options, bool allowFreeText, CancellationToken cancellationToken)
    {
        var item = new QuestionItem(question, options, allowFreeText);
        AddItem(item);
        // Ends the current assistant bubble so text streamed after the answer starts a new one
        // below the question.
        FinishAssistantMessage();

        // Cancelling the turn cancels the item, so the await cannot hang after Cancel.
        await using var registration = cancellationToken.Register(item.Cancel);

        return await item.Completion;
    }

    /// <summary>
    /// Shows a permission request and waits for the user to respond to it.
    /// </summary>
    public async Task<AiPermissionDecision> Request(AiPermissionRequest request, CancellationToken cancellationToken)
    {
        FinishAssistantMessage();

        var item = new PermissionRequestItem(request);
        AddItem(item);

        await using var registration = cancellationToken.Register(item.Cancel);

        var decision = await item.Completion;
        // The item's state changed when the user responded, so the transcript is re-rendered.
        NotifyChanged();

        return decision;
    }

    /// <summary>Records the start of a tool call. The returned item is what the outcome is reported against.</summary>
    public ToolCallItem ToolCallStarted(AiTool tool, string name, IReadOnlyDictionary<string, object?> arguments)
    {
        FinishAssistantMessage();

        var call = new ToolCallItem(tool, name, arguments);
        AddItem(call);

        return call;
    }

    public void ToolCallSucceeded(ToolCallItem call, object? result)
    {
        call.State = ToolCallState.Succeeded;
        NotifyChanged();
    }

    public void ToolCallFailed(ToolCallItem call, Exception exception)
    {
        call.State = ToolCallState.Failed;
        call.Detail = exception.Message;
        NotifyChanged();
    }

    /// <summary>
    /// Denied calls never start, so they are added already in their final state.
    /// </summary>
    public void ToolCallDenied(AiTool tool, string name, IReadOnlyDictionary<string, object?> arguments) =>
        AddItem(new ToolCallItem(tool, name, arguments) { State = ToolCallState.Denied });

    private void AppendText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;

        if (_currentAssistant is null)
        {
            _currentAssistant = new AssistantMessageItem();
            AddItem(_currentAssistant);
        }

        _currentAssistant.Text += text;

        NotifyChanged();
    }

    private void FinishAssistantMessage()
    {
        if (_currentAssistant is null) return;

        _currentAssistant.IsStreaming = false;
        _currentAssistant = null;
    }

    /// <summary>Releases anything a cancelled turn left waiting for the user.</summary>
    private void CancelPendingInteractions()
    {
        foreach (var item in Items)
        {
            switch (item)
            {
                case PermissionRequestItem permission when permission.IsPending:
                    permission.Cancel();
                    break;
                case QuestionItem question when question.IsPending:
                    question.Cancel();
                    break;
                // A tool interrupted by cancellation is shown as failed instead of staying
                // pending.
                case ToolCallItem call when call.State == ToolCallState.Pending:
                    call.State = ToolCallState.Failed;
                    call.Detail = "Cancelled";
                    break;
            }
        }
    }

    private void AddItem(AiChatItem item)
    {
        lock (_lock) _items.Add(item);
        NotifyChanged();
    }

    private void NotifyChanged() => Changed?.Invoke();
}
