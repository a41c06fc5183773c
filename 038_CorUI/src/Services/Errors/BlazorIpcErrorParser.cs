using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CorUI.Services.Errors;

/// <summary>
/// Recognises the BlazorWebView IPC messages that report unhandled exceptions
/// and extracts structured payloads. Falls back to the raw message text when the
/// payload cannot be parsed so callers can still route it.
/// </summary>
public static class BlazorIpcErrorParser
{
    private const string IpcPrefix = "__bwv:";
    private const string UnhandledExceptionPrefix = "__bwv:[\"NotifyUnhandledException\"";

    /// <summary>
    /// Tries to parse <paramref name="ipcMessage"/> as a NotifyUnhandledException call.
    /// On success, <paramref name="error"/> holds the human-oriented message and the
    /// original .NET stack trace.
    /// </summary>
    public static bool TryParse(string ipcMessage, [NotNullWhen(true)] out UnhandledUiError? error)
    {
        error = null;
        // Only unhandled-exception notifications are claimed; any other IPC message returns false
        // for other handlers.
        if (!ipcMessage.StartsWith(UnhandledExceptionPrefix, StringComparison.Ordinal))
            return false;

        try
        {
            // Parses from just after the prefix, so the JSON starts at the array's opening
            // bracket.
            using var doc = JsonDocument.Parse(ipcMessage.AsMemory(IpcPrefix.Length));
            // Non-string items are kept as their raw JSON text so indexes still line up.
            var values = doc.RootElement.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String
                    ? item.GetString() ?? ""
                    : item.ToString())
                .ToArray();
            // Index 0 is the method name; 1 is the message and 2 the stack trace, defaulting to
            // empty when absent.
            error = new UnhandledUiError(
                Message: values.ElementAtOrDefault(1) ?? "",
                StackTrace: values.ElementAtOrDefault(2) ?? "");
        }
        catch (JsonException)
        {
            // Malformed payload — still report with the raw message.
            error = new UnhandledUiError(Message: ipcMessage[IpcPrefix.Length..], StackTrace: "");
        }
        // Returns true even for a malformed payload, because the prefix already identified the
        // message type.
        return true;
    }
}
