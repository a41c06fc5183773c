using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services.Ai.Windows;

/// <summary>
/// The set of windows open in one running host, which is the world the AI is working against.
/// </summary>
/// <remarks>
/// Registration is explicit rather than found by tracking the component tree, because the windows
/// worth operating may be detached ones, and they are the ones where <em>which</em> window is
/// ambiguous - exactly what this gives the model an id for.
/// </remarks>
public sealed class AiWindowRegistry : IAiWindowRegistry
{
    private readonly object _lock = new();
    private readonly List<AiWindow> _windows = [];

    public IReadOnlyList<AiWindow> Windows
    {
        // Returns a copy taken under the lock, so callers can enumerate it while windows register
        // or unregister.
        get { lock (_lock) return [.. _windows]; }
    }

    public IDisposable Register(AiWindow window)
    {
        // Nothing stops the same window being added twice; Remove then drops only one entry per
        // disposal.
        lock (_lock) _windows.Add(window);
        return new Registration(this, window);
    }

    public AiWindow Resolve(Type windowType, string? windowId, string? sessionKey)
    {
        var kind = AiWindowKind.Of(windowType);
        // Exact type match: an instance of a subclass of windowType is never a candidate.
        var candidates = Windows.Where(window => window.GetType() == windowType).ToList();

        if (candidates.Count == 0)
            throw new InvalidOperationException($"No {kind.DisplayName} window is open.");

        // An explicit id wins over the session. A blank id counts as omitted, and an unknown one
        // fails instead of falling back.
        if (!string.IsNullOrWhiteSpace(windowId))
            return candidates.FirstOrDefault(window => window.Id == windowId)
                   ?? throw new ArgumentException($"There is no {kind.DisplayName} window '{windowId}'. Open windows: {List(candidates)}.");

        // With a null sessionKey nothing is hosted, so only the single-candidate rule below can
        // pick a window.
        var hosted = candidates.Where(window => sessionKey != null && window.SessionKey == sessionKey).ToList();

        // The hosting window comes before the single-window rule. If two windows host the same
        // session, both rules can fail and the call is rejected.
        if (hosted.Count == 1) return hosted[0];
        if (candidates.Count == 1) return candidates[0];

        throw new ArgumentException($"Several {kind.DisplayName} windows are open. Pass `window` with one of: {List(candidates)}.");
    }

    public string Describe(string? sessionKey)
    {
        // One snapshot is used for the whole description, so windows opening meanwhile don't
        // change the list halfway through.
        var windows = Windows;

        if (windows.Count == 0) return "No application windows are open.";

        var builder = new System.Text.StringBuilder();

        foreach (var window in windows)
        {
            var hosted = sessionKey != null && window.SessionKey == sessionKey ? ", hosts this chat" : string.Empty;
            builder.AppendLine($"## {window.Kind.DisplayName}: {window.Title} (window {window.Id}{hosted})");
            builder.AppendLine(window.DescribeState());
            builder.AppendLine();
        }

        // Drops the blank line that follows the last window.
        return builder.ToString().TrimEnd();
    }

    private static string List(IEnumerable<AiWindow> windows) =>
        string.Join(", ", windows.Select(window => $"{window.Id} ({window.Title})"));

    private void Unregister(AiWindow window)
    {
        lock (_lock) _windows.Remove(window);
    }

    private sealed class Registration(AiWindowRegistry registry, AiWindow window) : IDisposable
    {
        public void Dispose() => registry.Unregister(window);
    }
}
