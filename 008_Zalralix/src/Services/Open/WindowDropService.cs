using System.Collections.Concurrent;
using CorUI.Services;
using CorUI.Services.Window;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.Open;

/// <summary>
/// The <see cref="IWindowDropService"/> for desktop windows. A drop is routed to the handler
/// registered under the current window's id in the shared <see cref="WindowDropRegistry"/>;
/// where no window context is available, the handler is kept on this instance instead.
/// </summary>
public sealed class WindowDropRouter : IWindowDropService
{
    public WindowDropRouter(IWindowContext window, WindowDropRegistry registry)
    {
        this.window = window;
        this.registry = registry;
    }

    readonly IWindowContext window;
    readonly WindowDropRegistry registry;
    Func<IReadOnlyList<string>, Task>? _unbound;

    public Func<IReadOnlyList<string>, Task>? FilesDropped
    {
        get
        {
            var id = WindowId;
            return id is null ? _unbound : registry.Get(id);
        }
        set
        {
            var id = WindowId;
            if (id is not null)
            {
                registry.Set(id, value);
                return;
            }
            _unbound = value;
        }
    }

    /// <summary>
    /// Null when no window context is available, which sends the handler to this instance's own
    /// field rather than the shared registry.
    /// </summary>
    string? WindowId => window.IsAvailable ? window.Config.Id : null;

    public void NotifyFilesDropped(IReadOnlyList<string> files) => Route(files);

    public void NotifyTextDropped(string text)
    {
        // Pasted text is one candidate path per line; blank lines are dropped and each entry is
        // trimmed before normalizing.
        var paths = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FileSystemBrowser.NormalizeInput)
            .Where(p => Path.IsPathFullyQualified(p) && (File.Exists(p) || Directory.Exists(p)))
            .ToList();
        // Text that yields no existing fully qualified path is ignored without a log entry, unlike
        // a file drop.
        if (paths.Count > 0)
            Route(paths);
    }

    void Route(IReadOnlyList<string> paths)
    {
        // Read once so the handler checked for null is the one invoked, even if another thread
        // replaces it meanwhile.
        var handler = FilesDropped;
        if (handler is null || paths.Count == 0)
        {
            RLog.Info("Dropped onto a window that takes no files: {Count} item(s) ignored", paths.Count);
            return;
        }
        RLog.Info("Dropped onto a window: {Count} item(s)", paths.Count);
        // Fire-and-forget; Run catches and logs any failure of the handler.
        _ = Run(handler, paths);
    }

    /// <summary>
    /// Any exception from the handler, thrown synchronously or from its task, is logged here and
    /// never reaches the caller.
    /// </summary>
    static async Task Run(Func<IReadOnlyList<string>, Task> handler, IReadOnlyList<string> paths)
    {
        try
        {
            await handler(paths);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Handling dropped files failed");
        }
    }
}

/// <summary>
/// The routing table: window id → that window's drop handler.
/// </summary>
public sealed class WindowDropRegistry
{
    readonly ConcurrentDictionary<string, Func<IReadOnlyList<string>, Task>> _handlers = new();

    public Func<IReadOnlyList<string>, Task>? Get(string windowId)
        => _handlers.GetValueOrDefault(windowId);

    /// <summary>
    /// Setting null removes the window's entry, so later lookups for that id return null.
    /// </summary>
    public void Set(string windowId, Func<IReadOnlyList<string>, Task>? handler)
    {
        if (handler is null)
        {
            _handlers.TryRemove(windowId, out _);
            return;
        }
        _handlers[windowId] = handler;
    }
}
