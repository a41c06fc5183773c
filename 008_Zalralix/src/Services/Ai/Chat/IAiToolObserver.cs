/*
 * Receives tool-call events. ToolCallStarted returns the ToolCallItem that the later succeeded or
 * failed call must pass back. A denied call gets no item and repeats the tool, name and arguments
 * instead.
 */
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Chat;

public interface IAiToolObserver
{
    ToolCallItem ToolCallStarted(AiTool tool, string name, IReadOnlyDictionary<string, object?> arguments);
    void ToolCallSucceeded(ToolCallItem call, object? result);
    void ToolCallFailed(ToolCallItem call, Exception exception);
    void ToolCallDenied(AiTool tool, string name, IReadOnlyDictionary<string, object?> arguments);
}
