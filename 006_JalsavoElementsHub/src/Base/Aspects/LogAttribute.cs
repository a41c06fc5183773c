/*
 * Times decorated methods and constructors and writes one log line per call, giving the method
 * name, elapsed milliseconds and managed thread ID. Init records the target and whether it returns
 * a Task, OnEntry starts the stopwatch, and OnExit logs at once for synchronous calls. For
 * Task-returning calls, the line waits until OnTaskContinuation sees the task finish. Exceptions
 * are logged as warnings, while success lines are skipped during a quiet request.
 */
using MethodDecorator.Fody.Interfaces;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Base.Aspects;

[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Module |
    AttributeTargets.Constructor | AttributeTargets.Method)]
internal class LogAttribute : Attribute, IMethodDecorator
{
    /// <summary>
    /// Null until OnEntry runs; the log methods tolerate that and then print an empty time, as in
    /// "Foo.Bar (ms, 5)".
    /// </summary>
    protected Stopwatch Stopwatch { get; set; }
    protected MethodBase Method { get; set; }
    protected bool IsAsync { get; set; }

    public void Init(object instance, MethodBase method, object[] args)
    {
        this.Method = method;
        // A constructor is not a MethodInfo, so it falls back to void and counts as synchronous; a
        // method returning Task<int> counts as async because Task<int> derives from Task.
        this.IsAsync = typeof(Task).IsAssignableFrom((method as MethodInfo)?.ReturnType ?? typeof(void));
    }

    public void OnEntry()
    {
        this.Stopwatch = Stopwatch.StartNew();
    }

    public void OnExit()
    {
        if (!IsAsync)
            LogMethodExecution();
    }

    public void OnException(Exception exception)
    {
        LogException(exception);
    }

    private void LogMethodExecution()
    {
        var methodName = Method?.DeclaringType != null ? $"{Method?.DeclaringType.Name}.{Method.Name}" : "UnknownMethod";
        // Stopping here rather than in OnExit lets the time for async methods cover the awaited
        // work as well.
        Stopwatch?.Stop();
        var time = this.Stopwatch?.Elapsed.TotalMilliseconds;

        string msg = $"{methodName} ({time}ms, {Environment.CurrentManagedThreadId})";
        if (!RequestLogScope.IsQuiet) // Suppress local-client request noise. See RequestLogScope.
            RLog.Info(msg);
    }

    private void LogException(Exception exception)
    {
        var methodName = Method?.DeclaringType != null ? $"{Method?.DeclaringType.Name}.{Method.Name}" : "UnknownMethod";
        Stopwatch?.Stop();
        var time = this.Stopwatch?.Elapsed.TotalMilliseconds;
        RLog.Warning($"Exception {methodName} ({time}ms, {Environment.CurrentManagedThreadId}): {exception.Message}");
    }

    public void OnTaskContinuation(Task task)
    {
        if (task == null)
            return;

        task.ContinueWith
        (
            t =>
            {
                // A faulted task's AggregateException is unwrapped to its first inner exception; a
                // cancelled task is not faulted and is logged as a normal completion.
                if (t != null && t.IsFaulted && t.Exception != null)
                    LogException(t.Exception.InnerException ?? t.Exception);
                else
                    LogMethodExecution();
            },
            TaskContinuationOptions.ExecuteSynchronously
        );
    }
}

[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Module |
    AttributeTargets.Constructor | AttributeTargets.Method)]
internal class LogDetailedAttribute : LogAttribute
{
    public new void OnEntry()
    {
        var methodName = Method?.DeclaringType != null ? $"{Method?.DeclaringType.Name}.{Method.Name}" : "UnknownMethod";
        RLog.Info($"{methodName}: Entering");

        // The stopwatch starts after the entry line is written, so that logging is not counted in
        // the time.
        Stopwatch = Stopwatch.StartNew();
    }
}

[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Module |
    AttributeTargets.Constructor | AttributeTargets.Method)]
internal class LogStacktraceAttribute : LogAttribute
{
    public new void OnEntry()
    {
        var stackTrace = new StackTrace();
        RLog.Info("Stack trace:");
        foreach (var frame in stackTrace.GetFrames())
        {
            var method = frame.GetMethod();
            RLog.Info($"Method: {method?.Name}, Type: {method?.DeclaringType}");
        }

        Stopwatch = Stopwatch.StartNew();
    }
}

[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Module |
    AttributeTargets.Constructor | AttributeTargets.Method)]
internal class LogCommandAttribute : LogAttribute
{
}
