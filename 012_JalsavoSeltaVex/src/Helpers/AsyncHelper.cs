namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Asynchronous helper docs
/// </summary>
public static class AsyncHelper
{
    /// <summary>
    /// Runs tasks detached from the current thread without blocking the main execution flow.
    /// </summary>
    public static void RunAndForget(this Task task)
    {
        // ConfigureAwait returns an awaitable that is discarded, so this call does not start,
        // observe or change the task.
        task.ConfigureAwait(false);
    }

    /// <summary>
    /// Polls a condition until the timeout elapses.
    /// </summary>
    /// <param name="condition">The condition to monitor</param>
    /// <param name="checkInterval">How often to check the condition</param>
    /// <param name="timeout">Maximum time to wait</param>
    /// <returns>False as soon as the condition is true, otherwise true once the timeout has elapsed</returns>
    public static async Task<bool> WaitForCondition(Func<bool> condition, TimeSpan checkInterval, TimeSpan timeout)
    {
        var startTime = DateTime.UtcNow;

        // The condition is checked before each delay, so a zero timeout returns true without
        // calling it once.
        while (DateTime.UtcNow - startTime < timeout)
        {
            if (condition())
            {
                // The result is inverted: false means the condition was met and true means it
                // timed out.
                return false;
            }

            await Task.Delay(checkInterval);
        }

        return true;
    }

    /// <summary>
    /// Runs an action asynchronously in a new thread.
    /// </summary>
    public static Task RunInThread(Action action)
    {
        var tcs = new TaskCompletionSource<object?>();

        // The thread is left as a foreground thread by default, so it keeps the process alive
        // until the action finishes.
        var thread = new Thread(() =>
        {
            try
            {
                action();
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Runs an async task-returning function in a new thread and returns the result.
    /// </summary>
    /// <typeparam name="T">The result type</typeparam>
    /// <param name="func">The async task-returning function to run</param>
    /// <param name="exceptionAsResult">When true an exception of <paramref name="func"/> faults the returned task;
    /// when false it is left unhandled on the worker thread</param>
    /// <returns>A task containing the result</returns>
    public static Task<T> RunInThread<T>(Func<Task<T>> func, bool isBackground = false, bool exceptionAsResult = true)
    {
        var tcs = new TaskCompletionSource<T>();

        // An async lambda passed to Thread becomes async void, so the thread ends at the first
        // incomplete await and the rest runs on the thread pool; the try/catch still routes
        // exceptions to tcs.
        var thread = new Thread(async () =>
        {
            try
            {
                var result = await func();
                tcs.TrySetResult(result);
            }
            catch (Exception ex) when (exceptionAsResult)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            IsBackground = isBackground
        };

        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Runs a function in a new thread and returns the result.
    /// </summary>
    /// <typeparam name="T">The result type</typeparam>
    /// <param name="func">The function to run</param>
    /// <returns>A task containing the result</returns>
    public static Task<T> RunInThread<T>(Func<T> func, bool isBackground = false)
    {
        var tcs = new TaskCompletionSource<T>();

        var thread = new Thread(() =>
        {
            try
            {
                var result = func();
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            IsBackground = isBackground
        };

        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Runs an async task-returning function in a new thread.
    /// </summary>
    public static Task RunInThread(Func<Task> func)
    {
        var tcs = new TaskCompletionSource();

        // As with the generic overload, only the code before the first await runs on the new
        // thread, and this thread is always foreground.
        var thread = new Thread(async () =>
        {
            try
            {
                await func();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        thread.Start();
        return tcs.Task;
    }
}
