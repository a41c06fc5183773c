using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Chat;

/// <summary>
/// Function invocation that asks for permission before a tool runs and
/// reports how it went. A denied call returns a result telling the model not
/// to retry, instead of throwing, so the turn ends with a sensible reply.
/// </summary>
public sealed class PermissionGatedChatClient(
    IChatClient innerClient,
    AiPermissionGate gate,
    Func<string, AiTool> resolveTool,
    IAiToolObserver observer,
    string sessionKey): FunctionInvokingChatClient(innerClient)
{
    private const string DeniedResult = "The user denied this action. Do not retry it; ask the user how to proceed instead.";

    protected override async ValueTask<object?> InvokeFunctionAsync(FunctionInvocationContext context, CancellationToken cancellationToken)
    {
        // Lets tools know which session and hosting window the call belongs to.
        AiToolContext.SetSessionKey(context.Arguments, sessionKey);
        if (observer is IAiPresenter presenter) AiToolContext.SetPresenter(context.Arguments, presenter);

        var tool = resolveTool(context.Function.Name);

        // Copied once so the gate and observer see the same argument values.
        var arguments = context.Arguments.ToDictionary(pair => pair.Key, pair => pair.Value);

        // Unknown tools skip authorization and go to the base invocation.
        if (tool is not null && !await gate.Authorize(tool, arguments, cancellationToken))
        {
            observer.ToolCallDenied(tool, context.Function.Name, arguments);
            // Returned as the function result instead of throwing, so the model gets a reply and
            // the turn continues.
            return DeniedResult;
        }

        var call = observer.ToolCallStarted(tool, context.Function.Name, arguments);

        try
        {
            var result = await base.InvokeFunctionAsync(context, cancellationToken);
            observer.ToolCallSucceeded(call, result);

            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            observer.ToolCallFailed(call, exception);
            throw;
        }
    }
}
