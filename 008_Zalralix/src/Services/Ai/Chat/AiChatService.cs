using System.Collections.Concurrent;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Providers;
using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Ai.Windows;

namespace Zalralix.Services.Ai.Chat;

/// <summary>
/// Transcript line, as the UI draws it.
/// </summary>

public abstract class AiChatItem
{
    /// <summary>
    /// Unique per instance, giving the UI a stable key for each transcript line.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.Now;
}

public sealed class UserMessageItem : AiChatItem
{
    public UserMessageItem(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

public sealed class AssistantMessageItem : AiChatItem
{
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Starts true because the item is added before the reply text arrives; it is set false once
    /// streaming ends.
    /// </summary>
    public bool IsStreaming { get; set; } = true;
}

/// <summary>
/// One tool invocation, collapsed to title plus status rather than shown as
/// raw JSON.
/// </summary>
public sealed class ToolCallItem : AiChatItem
{
    public ToolCallItem(AiTool? tool, string name, IReadOnlyDictionary<string, object?> arguments)
    {
        Tool = tool;
        Name = name;
        Arguments = arguments;
    }

    public AiTool? Tool { get; }
    public string Name { get; }
    public string Title => Tool?.Title ?? Name;
    /// <summary>
    /// A tool not found by name is shown as Read access.
    /// </summary>
    public AiToolAccess Access => Tool?.Access ?? AiToolAccess.Read;
    public IReadOnlyDictionary<string, object?> Arguments { get; }
    public ToolCallState State { get; set; } = ToolCallState.Pending;
    public string? Detail { get; set; }
}

/// <summary>
/// An inline approval card. Awaiting it is what blocks the agent's tool loop
/// until the user decides — there is no modal to dismiss separately.
/// </summary>
public sealed class PermissionRequestItem : AiChatItem
{
    /// <summary>
    /// Continuations run asynchronously so that resolving from the UI does not run the agent loop
    /// inline on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource<AiPermissionDecision> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PermissionRequestItem(AiPermissionRequest request)
    {
        Request = request;
    }

    public AiPermissionRequest Request { get; }
    public AiPermissionDecision? Decision { get; private set; }
    public bool IsPending => Decision == null;

    public Task<AiPermissionDecision> Completion => _completion.Task;

    public void Resolve(AiPermissionDecision decision)
    {
        // First decision wins; clicking again after a choice has no effect.
        if (Decision != null)
            return;

        Decision = decision;
        _completion.TrySetResult(decision);
    }

    public void Cancel()
    {
        // Cancelling reports Deny, so a cancelled approval can never let a tool run; an earlier
        // decision is kept for display.
        Decision ??= AiPermissionDecision.Deny;
        _completion.TrySetResult(AiPermissionDecision.Deny);
    }
}

/// <summary>
/// An inline question card. Awaiting it is what blocks the agent's tool loop
/// until the user answers — same shape as
/// <see cref="PermissionRequestItem"/>.
/// </summary>
public sealed class QuestionItem : AiChatItem
{
    private readonly TaskCompletionSource<string> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public QuestionItem(string question, IReadOnlyList<string> options, bool allowFreeText)
    {
        Question = question;
        Options = options;
        AllowFreeText = allowFreeText;
    }

    public string Question { get; }
    public IReadOnlyList<string> Options { get; }

    /// <summary>
    /// Whether a free-text reply is allowed alongside the options.
    /// </summary>
    public bool AllowFreeText { get; }

    /// <summary>
    /// The chosen option or free-text reply, or <c>null</c> while pending.
    /// Cancelling leaves an empty string.
    /// </summary>
    public string? Answer { get; private set; }

    public bool IsPending => Answer == null;

    public Task<string> Completion => _completion.Task;

    public void Resolve(string answer)
    {
        if (Answer != null)
            return;

        Answer = answer;
        _completion.TrySetResult(answer);
    }

    public void Cancel()
    {
        // Empty string marks a cancelled question so IsPending turns false.
        if (Answer == null)
            Answer = string.Empty;

        // Unlike the approval card, awaiting a cancelled question throws TaskCanceledException
        // instead of returning a value.
        _completion.TrySetCanceled();
    }
}

public sealed class ErrorItem : AiChatItem
{
    public ErrorItem(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

/// <summary>
/// Registry of live chat sessions, keyed by a caller-supplied key, so asking
/// for the same key again resumes the conversation.
/// </summary>
public sealed class AiChatService : IAiChatService
{
    private readonly IChatClientFactory _clientFactory;
    private readonly IAiWindowRegistry _windows;
    private readonly IAiPermissionStore _permissionStore;
    private readonly ConcurrentDictionary<string, AiChatSession> _sessions = new();
    private readonly IReadOnlyList<IAiToolset> _toolsets;

    public AiChatService(IChatClientFactory clientFactory,
        IEnumerable<IAiToolset> toolsets,
        IAiWindowRegistry windows,
        IAiPermissionStore permissionStore)
    {
        _clientFactory = clientFactory;
        _windows = windows;
        _permissionStore = permissionStore;
        // Copied once so every session shares the same toolset list.
        _toolsets = toolsets.ToList();
    }

    public IReadOnlyList<AiChatSession> Sessions => _sessions.Values.ToList();

    public event Action? SessionsChanged;

    public AiChatSession GetOrCreate(string key)
    {
        // Fast path avoids raising SessionsChanged when the session already exists.
        if (_sessions.TryGetValue(key, out var existing))
            return existing;

        // GetOrAdd can run the factory twice under a race, but only one session is stored;
        // SessionsChanged can still fire for both callers.
        var session = _sessions.GetOrAdd(key,
            sessionKey => new AiChatSession(sessionKey, _clientFactory, _toolsets, _windows, _permissionStore));

        SessionsChanged?.Invoke();
        return session;
    }

    public void Remove(string key)
    {
        // Only a session actually removed is cancelled, so removing an unknown key does nothing
        // and raises no event.
        if (_sessions.TryRemove(key, out var session))
        {
            session.Cancel();
            SessionsChanged?.Invoke();
        }
    }
}
