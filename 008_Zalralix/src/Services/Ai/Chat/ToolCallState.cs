/*
 * Lists the five states a tool call can be recorded in.
 */
namespace Zalralix.Services.Ai.Chat;

public enum ToolCallState
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Denied
}
