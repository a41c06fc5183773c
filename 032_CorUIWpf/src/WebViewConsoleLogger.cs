using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace CorUI.Wpf
{
	// Forwards JavaScript console output into .NET logging for the standalone host.
	// WebView2's CoreWebView2.WebMessageReceived carries only messages explicitly posted
	// with window.chrome.webview.postMessage(); it does not expose or multiplex the JS
	// console. DevToolsProtocol Runtime.consoleAPICalled is the supported interception
	// point for that console data.
	public static class WebViewConsoleLogger
	{
		// Call once after CoreWebView2InitializationCompleted. Logging must never
		// interfere with loading the app, so enablement failures are swallowed.
		public static async Task Attach(CoreWebView2 core, ILogger logger)
		{
			try
			{
				// Runtime.consoleAPICalled events are only delivered after the Runtime domain has
				// been enabled.
				await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
				core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled")
					.DevToolsProtocolEventReceived += (_, args) => WriteConsoleCall(logger, args.ParameterObjectAsJson);
				// All uncaught scripts and unhandled promise rejections, including
				// failures outside Blazor's own unhandled-exception UI.
				core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown")
					.DevToolsProtocolEventReceived += (_, args) => WriteException(logger, args.ParameterObjectAsJson);
			}
			catch (Exception ex)
			{
				// A null logger is allowed, so every log call is null-guarded.
				logger?.LogDebug(ex, "Could not attach the JS console logger.");
			}
		}

		private static void WriteConsoleCall(ILogger logger, string json)
		{
			try
			{
				using var document = JsonDocument.Parse(json);
				var root = document.RootElement;

				// A missing or null "type" falls back to "log". It is used both for the level
				// mapping and in the message prefix.
				string type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? "log" : "log";

				// Console APIs accept multiple arguments. Join their formatted forms in call order.
				string message = root.TryGetProperty("args", out var argsElement)
					&& argsElement.ValueKind == JsonValueKind.Array
						? string.Join(" ", argsElement.EnumerateArray().Select(FormatRemoteObject))
						: "";

				// Map browser console methods to the host's existing log levels.
				Write(logger, type switch {
					"error" or "assert" => LogLevel.Error,
					"warning" => LogLevel.Warning,
					// log/info/debug/trace and structured group/dir/table output remain informational.
					_ => LogLevel.Information,
				}, $"CONSOLE {type.ToUpperInvariant()} {message}");
			}
			catch (JsonException) { }
		}

		private static void WriteException(ILogger logger, string json)
		{
			try
			{
				using var document = JsonDocument.Parse(json);
				if (!document.RootElement.TryGetProperty("exceptionDetails", out var details))
					return;

				// Exception objects provide a message and stack through the same RemoteObject
				// formatting used elsewhere, falling back to V8's short text.
				string text = details.TryGetProperty("text", out var textElement) ? textElement.GetString() : "Uncaught";
				string exception = details.TryGetProperty("exception", out var exceptionElement)
					? FormatRemoteObject(exceptionElement)
					: "";
				string url = details.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
				// GetInt32 throws InvalidOperationException, not JsonException, on a non-numeric
				// value, and that exception is not caught here.
				int line = details.TryGetProperty("lineNumber", out var lineElement) ? lineElement.GetInt32() : 0;
				int column = details.TryGetProperty("columnNumber", out var columnElement) ? columnElement.GetInt32() : 0;
				// A location suffix appears only when a URL is present, for example "
				// (app.js:12:4)".
				string location = string.IsNullOrEmpty(url) ? "" : $" ({url}:{line}:{column})";

				// TrimEnd drops the trailing space left when there is no exception text and no
				// location.
				Write(logger, LogLevel.Error, $"CONSOLE JS ERROR {text} {exception}{location}".TrimEnd());
			}
			catch (JsonException) { }
		}

		// CDP values are RemoteObjects. Primitives expose value; objects expose description
		// (including an error stack); unserializable numbers expose unserializableValue.
		private static string FormatRemoteObject(JsonElement remoteObject)
		{
			// String values are unquoted, while other values such as numbers or booleans keep
			// their raw JSON form, for example 3 or true.
			if (remoteObject.TryGetProperty("value", out var value))
				return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
			if (remoteObject.TryGetProperty("description", out var description))
				return description.GetString() ?? "";
			if (remoteObject.TryGetProperty("unserializableValue", out var unserializable))
				return unserializable.GetString() ?? "";
			// The fallback shows only the type, for example "[undefined]" when no value is given.
			return remoteObject.TryGetProperty("type", out var type) ? $"[{type.GetString()}]" : "[object]";
		}

		private static void Write(ILogger logger, LogLevel level, string message)
		{
			if (logger != null)
				logger.Log(level, "{JsConsoleMessage}", message);
		}
	}
}
