namespace Zalralix.Services;

/// <summary>
/// One logged tool call: when it happened, which key made it, the tool, its outcome and detail.
/// </summary>
public sealed record McpCallInfo(DateTimeOffset At, string KeyId, string Tool, string Outcome, string Detail);
