namespace CorUI.Services.Errors;

/// <summary>Structured payload forwarded from Blazor's IPC when a render phase faults.</summary>
public sealed record UnhandledUiError(string Message, string StackTrace);
