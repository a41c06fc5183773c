namespace Jalsavo.SeltaVex.Events;

/// <summary>
/// Contains extension methods for <see cref="AsyncEventHandler"/> event invocations.
/// </summary>
public static class AsyncEventHandlerInvoker
{
    /// <summary>
    /// Invokes any listener on this event handler asynchronously.
    /// </summary>
    /// <param name="asyncEventHandler">The event handler whose listeners are invoked.</param>
    /// <param name="sender">The sender invoking the event.</param>
    /// <returns>Returns a task completing after all listeners have run.</returns>
    public static async Task InvokeAsync(this AsyncEventHandler? asyncEventHandler, object? sender)
    {
        if (asyncEventHandler != null)
        {
            // The invocation list is copied here, so listeners added or removed during invocation
            // do not affect this run.
            var listeners = asyncEventHandler.GetInvocationList();
            foreach (var listener in listeners)
            {
                // Listeners run one after another, each awaited before the next; an exception
                // stops the remaining listeners and propagates to the caller.
                await ((AsyncEventHandler)listener).Invoke(sender, EventArgs.Empty);
            }
        }
    }
}

/// <summary>
/// Represents an asynchronous event handler.
/// </summary>
/// <param name="sender">The sender invoking the event.</param>
/// <param name="args">The event arguments.</param>
/// <returns>Returns an awaitable task.</returns>
public delegate Task AsyncEventHandler(object? sender, EventArgs args);
