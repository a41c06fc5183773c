using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Permissions;

/// <summary>
/// Carries the tool and its arguments so the prompt can show exactly what is about to run.
/// </summary>
public sealed record AiPermissionRequest(
    AiTool Tool,
    IReadOnlyDictionary<string, object?> Arguments);

/// <summary>
/// Gate in front of every tool call. Tools that need no permission pass
/// through; the others need an allow-always grant or a decision.
/// </summary>
public sealed class AiPermissionGate
{
    private readonly IAiPermissionStore _store;
    private readonly IAiPermissionPrompt _prompt;

    public AiPermissionGate(IAiPermissionStore store, IAiPermissionPrompt prompt)
    {
        _store = store;
        _prompt = prompt;
    }

    public async Task<bool> Authorize(AiTool tool,
        IReadOnlyDictionary<string, object?> arguments, CancellationToken cancellationToken)
    {
        if (!tool.RequiresPermission)
            return true;

        // A grant is keyed by tool name alone, so it covers every future call of that tool
        // whatever its arguments.
        if (await _store.IsAlwaysAllowed(tool.Name))
            return true;

        var decision = await _prompt.Request(new AiPermissionRequest(tool, arguments), cancellationToken);

        // The grant is saved before returning, so a later call is allowed without prompting.
        if (decision == AiPermissionDecision.AllowAlways)
            await _store.SetAlwaysAllowed(tool.Name, true);

        // Anything other than Deny, such as allow once, permits this single call.
        return decision != AiPermissionDecision.Deny;
    }
}
