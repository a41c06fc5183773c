/*
 * Dispatches typed intents to the one handler registered for each intent type and turns every
 * outcome, including unknown types, unmet gates or prerequisites, declined confirmation,
 * cancellation and exceptions, into an IntentResult that is logged. A caller-supplied request id
 * makes retries share one run, while each scope (window) keeps a foreground cancellation source,
 * so a newer intent cancels the older one, and a bounded history stack that BackAsync replays.
 * IntentSchema derives a JSON Schema from an intent's widest constructor. The registration
 * extension adds handlers, gates, confirmation and the log as singletons and hooks surface closing
 * to ForgetScope.
 */
using System.Collections.Frozen;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Loader;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop;
using Zalralix.Services.Intents.Databases;
using Zalralix.Services.Intents.Devices;
using Zalralix.Services.Intents.Export;
using Zalralix.Services.Intents.External;
using Zalralix.Services.Intents.ImageLab;
using Zalralix.Services.Intents.Import;
using Zalralix.Services.Intents.Jobs;
using Zalralix.Services.Intents.Navigation;
using Zalralix.Services.Intents.SyntheticData;
using Zalralix.Services.Intents.Tables;
using Zalralix.Services.Intents.Workflows;

namespace Zalralix.Services.Intents;

/// <summary>Runs typed intents once for every caller. The host owns transport and confirmation; handlers own side effects.</summary>
public sealed class IntentRunner : IIntentRunner
{
    /// <summary>
    /// Upper bound on each scope's history stack; Record drops the oldest entry at index 0 once a
    /// push takes the count above it.
    /// </summary>
    private const int MaxHistory = 50;
    /// <summary>
    /// Request ids are forgotten in arrival order, so the 257th id evicts the first one, and a
    /// retry of an evicted id runs the intent again.
    /// </summary>
    private const int MaxRememberedRequests = 256;
    /// <summary>
    /// When null, NeedsConfirmation is false, so write intents run without asking.
    /// </summary>
    private readonly IIntentConfirmation? _confirmation;
    private readonly IReadOnlyList<IIntentGate> _gates;
    /// <summary>
    /// Keyed by intent type; if two handlers report the same IntentType, the one enumerated later
    /// wins.
    /// </summary>
    private readonly Dictionary<Type, IIntentHandler> _handlers;
    private readonly Dictionary<Type, IntentDescriptor> _descriptors;
    private readonly object _lock = new();
    /// <summary>
    /// Per scope, the cancellation source of the foreground run currently owning that window;
    /// cancelling it makes that run finish as Cancelled.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _active = [];
    /// <summary>
    /// Per scope, visited intents with the current view last; read by BackAsync, CanGoBack and
    /// History.
    /// </summary>
    private readonly Dictionary<string, List<IIntent>> _history = [];
    /// <summary>
    /// Keeps the task itself, so a duplicate call awaits the same run rather than starting another
    /// one.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, IIntent Intent, Task<IntentResult> Result)> _requests = [];
    /// <summary>
    /// Insertion order of _requests, used only to evict the oldest id when the limit is passed.
    /// </summary>
    private readonly Queue<string> _requestOrder = new();

    public IntentRunner(IEnumerable<IIntentHandler> handlers, IIntentLog log, IIntentConfirmation? confirmation = null,
        IEnumerable<IIntentGate>? gates = null)
    {
        Log = log;
        _confirmation = confirmation;
        _gates = gates?.ToList() ?? [];
        _handlers = [];
        foreach (var handler in handlers) _handlers[handler.IntentType] = handler;
        // Descriptors are built once here, one per handled type, so RunCoreAsync can index
        // _descriptors without a miss after the handler lookup succeeds.
        _descriptors = _handlers.Keys.ToDictionary(type => type, IntentDescriptor.Of);
    }

    internal IIntentLog Log { get; }
    public IReadOnlyCollection<IntentDescriptor> Descriptors => _descriptors.Values;

    public Task<IntentResult> RunAsync(IIntent intent, IntentStart start)
    {
        // Without a request id every call is a fresh run and nothing is remembered.
        if (start.RequestId is not { } requestId) return RunCoreAsync(intent, start, null);
        TaskCompletionSource<IntentResult> pending;
        lock (_lock)
        {
            // A matching fingerprint returns the remembered task whether it is still running,
            // completed or faulted.
            if (_requests.TryGetValue(requestId, out var remembered) && remembered.Fingerprint == Fingerprint(intent))
            {
                Log.Duplicate(intent, start, requestId);
                return remembered.Result;
            }
            // TryGetValue leaves the tuple at its default when the id is unknown, so a non-null
            // Result here means the id exists but was used for a different intent.
            if (remembered.Result is not null)
            {
                var name = _descriptors.TryGetValue(intent.GetType(), out var descriptor) ? descriptor.Name : intent.GetType().Name;
                var result = new IntentResult(NewId(), name, IntentOutcome.Blocked,
                    $"requestId '{requestId}' was already used for {IntentFormat.Describe(remembered.Intent)}; a different request needs a new requestId.");
                Log.Finished(result, intent, start, null, TimeSpan.Zero);
                return Task.FromResult(result);
            }
            // Continuations run asynchronously, so callers awaiting a duplicate do not execute
            // inline inside SetResult on the completing thread.
            pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is stored under the lock before the run starts, so a concurrent duplicate
            // finds the pending task instead of starting a second run.
            _requests[requestId] = (Fingerprint(intent), intent, pending.Task);
            // Eviction happens right after enqueueing, so the newest id is never the one removed
            // while the limit stays at 256.
            _requestOrder.Enqueue(requestId);
            while (_requestOrder.Count > MaxRememberedRequests) _requests.Remove(_requestOrder.Dequeue());
        }
        // The run starts outside the lock; handlers may take long and must not block other
        // callers.
        return CompleteRequestAsync(pending, intent, start);
    }

    private async Task<IntentResult> CompleteRequestAsync(TaskCompletionSource<IntentResult> pending, IIntent intent, IntentStart start)
    {
        try
        {
            var result = await RunCoreAsync(intent, start, null);
            // Publishes the result to every caller holding the remembered task, not just this one.
            pending.SetResult(result);
            return result;
        }
        catch (Exception ex)
        {
            // Reached only when RunCoreAsync itself throws outside its own catch blocks;
            // duplicates then observe the same exception.
            pending.SetException(ex);
            throw;
        }
    }

    /// <summary>Dispatches a child intent inside its parent's cancellation scope without replacing the window's foreground operation.</summary>
    internal Task<IntentResult> RunChildAsync(IIntent intent, IntentContext parent, string? scope = null)
        => RunCoreAsync(intent, parent.Start with { Scope = scope ?? parent.Scope, RequestId = null, Background = true, IsBack = false }, parent);

    /// <summary>
    /// Pops the current view and replays the one beneath it as a foreground run marked IsBack, so
    /// the replay is not pushed onto history again.
    /// </summary>
    public async Task<IntentResult> BackAsync(string scope, IntentOrigin origin)
    {
        IIntent previous;
        IIntent current;
        lock (_lock)
        {
            // With fewer than two entries there is nothing behind the current view, so the result
            // is Blocked and history is untouched.
            if (!_history.TryGetValue(scope, out var stack) || stack.Count < 2)
                return new IntentResult(NewId(), "back", IntentOutcome.Blocked, "There is no previous view in this window.");
            current = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            previous = stack[^1];
        }
        var result = await RunCoreAsync(previous, new IntentStart(origin, scope) { IsBack = true }, null);
        // The popped entry is restored only if previous is still on top, so a navigation recorded
        // while the replay ran is not buried under it.
        if (!result.Succeeded)
        {
            // A rejected revisit did not change the open window, so correcting the request must not erase the last good entry.
            lock (_lock) if (_history.TryGetValue(scope, out var stack) && stack.Count > 0 && ReferenceEquals(stack[^1], previous)) stack.Add(current);
        }
        return result;
    }

    public bool CanGoBack(string scope)
    {
        // Uses the same two-entry rule as BackAsync, so a true result means BackAsync has a
        // previous view to replay, barring a concurrent change.
        lock (_lock) return _history.TryGetValue(scope, out var stack) && stack.Count >= 2;
    }

    public IReadOnlyList<IIntent> History(string scope)
    {
        // Returns a copy, so later pushes or pops do not change what the caller holds.
        lock (_lock) return _history.TryGetValue(scope, out var stack) ? [.. stack] : [];
    }

    /// <summary>
    /// Called when a navigation surface closes: drops the window's history and cancels its
    /// foreground run; that run's finally block then finds no entry to remove.
    /// </summary>
    public void ForgetScope(string scope)
    {
        lock (_lock)
        {
            _history.Remove(scope);
            if (_active.Remove(scope, out var active)) active.Cancel();
        }
    }

    private async Task<IntentResult> RunCoreAsync(IIntent intent, IntentStart start, IntentContext? parent)
    {
        var id = NewId();
        // Unknown intent types fail immediately, without gates, checks, cancellation tracking or
        // history.
        if (!_handlers.TryGetValue(intent.GetType(), out var handler))
        {
            var unknown = new IntentResult(id, intent.GetType().Name, IntentOutcome.Failed, $"No handler for {intent.GetType().Name}.");
            Log.Finished(unknown, intent, start, parent?.Id, TimeSpan.Zero);
            return unknown;
        }
        var descriptor = _descriptors[intent.GetType()];
        // Only top-level, non-background runs take over a scope; child and background runs never
        // touch _active.
        var foreground = parent is null && !start.Background;
        // A read intent that records no history leaves the current operation running, e.g. a
        // listing query does not abort a navigation in progress.
        var keepsCurrentOperation = descriptor.Access == IntentAccess.Read && descriptor.History == IntentHistory.None;
        // Linking means cancelling the caller's token, or the parent's for a child, also cancels
        // this run.
        var cancellation = parent is null ? CancellationTokenSource.CreateLinkedTokenSource(start.CallerCancellation) : CancellationTokenSource.CreateLinkedTokenSource(parent.CancellationToken);
        if (foreground)
        {
            lock (_lock)
            {
                // TryAdd fails when a kept operation still holds the scope, so a read run then
                // stays untracked and can be cancelled only through its caller's token.
                if (!keepsCurrentOperation && _active.Remove(start.Scope, out var previous)) previous.Cancel();
                _active.TryAdd(start.Scope, cancellation);
            }
        }
        var context = new IntentContext(this, id, parent?.Id, start, descriptor, cancellation.Token);
        var watch = Stopwatch.StartNew();
        var cancelled = false;
        IntentResult result;
        try
        {
            // All unmet prerequisites are collected, so the caller sees every reason at once;
            // prerequisites without a reason fall back to their name.
            // The gates (the licence) stop an intent before its handler's own prerequisites are asked.
            var blocking = new List<Prerequisite>();
            // Gates are asked one after another; each returns an unmet prerequisite or null.
            foreach (var gate in _gates)
                if (await gate.CheckAsync(intent, descriptor) is { } unmet) blocking.Add(unmet);
            // The handler's own checks run only when no gate blocked.
            if (blocking.Count == 0)
                blocking = (await handler.CheckAsync(intent, context)).Where(prerequisite => !prerequisite.Satisfied).ToList();
            // Example: two unmet prerequisites with reasons "A" and "B" give the message "A; B",
            // and the list itself travels with the result.
            if (blocking.Count > 0)
                result = new IntentResult(id, descriptor.Name, IntentOutcome.Blocked,
                    string.Join("; ", blocking.Select(prerequisite => prerequisite.Reason ?? prerequisite.Name)), blocking);
            else if (NeedsConfirmation(descriptor, start, parent) && !await _confirmation!.ConfirmAsync(descriptor, intent, start, context.CancellationToken))
                result = new IntentResult(id, descriptor.Name, IntentOutcome.Cancelled, "declined by the user");
            else
            {
                // Stops here, before any side effect, if a newer intent replaced this one during
                // checks or confirmation.
                context.CancellationToken.ThrowIfCancellationRequested();
                await handler.RunAsync(intent, context);
                // Output is attached only when the handler produced at least one entry; otherwise
                // it is null.
                result = new IntentResult(id, descriptor.Name, IntentOutcome.Completed,
                    null, null, null, context.Output.Count > 0 ? context.Output : null);
            }
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            // The filter counts cancellation only when this run's own token fired; any other
            // OperationCanceledException falls through to Failed.
            result = new IntentResult(id, descriptor.Name, IntentOutcome.Cancelled, "replaced by a newer intent");
        }
        catch (Exception ex)
        {
            // The exception object is kept on the result along with its message.
            result = new IntentResult(id, descriptor.Name, IntentOutcome.Failed, ex.Message, null, ex);
        }
        finally
        {
            // Read before Dispose; a handler that finished after being cancelled still succeeds
            // but is kept out of history below.
            cancelled = cancellation.IsCancellationRequested;
            if (foreground)
            {
                lock (_lock)
                {
                    // Removes the entry only if it is still this run's source, since a newer run
                    // may already own the scope.
                    if (_active.TryGetValue(start.Scope, out var current) && ReferenceEquals(current, cancellation)) _active.Remove(start.Scope);
                }
            }
            cancellation.Dispose();
        }
        // When context.History is null the entry is recorded with IntentHistory.None, which Record
        // treats as an ordinary push.
        if (result.Succeeded && !cancelled && !start.IsBack && context.History != IntentHistory.None)
            Record(start.Scope, intent, context.History ?? IntentHistory.None);
        Log.Finished(result, intent, start, parent?.Id, watch.Elapsed);
        return result;
    }

    /// <summary>
    /// Only top-level write intents from SerialWire or Agent origins ask for confirmation; child
    /// intents and other origins skip it.
    /// </summary>
    private bool NeedsConfirmation(IntentDescriptor descriptor, IntentStart start, IntentContext? parent)
        => _confirmation is not null && parent is null && descriptor.Access == IntentAccess.Write &&
           start.Origin is IntentOrigin.SerialWire or IntentOrigin.Agent;

    /// <summary>
    /// Replace overwrites the top entry (or pushes on an empty stack); otherwise the intent is
    /// pushed unless it Equals the current top, so repeating a view adds nothing.
    /// </summary>
    private void Record(string scope, IIntent intent, IntentHistory history)
    {
        lock (_lock)
        {
            if (!_history.TryGetValue(scope, out var stack)) { stack = []; _history[scope] = stack; }
            if (history == IntentHistory.Replace && stack.Count > 0) stack[^1] = intent;
            else if (stack.Count == 0 || !Equals(stack[^1], intent))
            {
                stack.Add(intent);
                // The stack never holds more than MaxHistory entries after a push.
                if (stack.Count > MaxHistory) stack.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Four hex characters give 16^4 = 65,536 values, so distinct runs can share an id.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..4];

    /// <summary>A stable enough identity for retries; different objects with equal values and member order compare equal.</summary>
    private static string Fingerprint(IIntent intent) => intent.GetType().FullName + " " + JsonSerializer.Serialize(intent, intent.GetType());
}

/// <summary>
/// Builds a JSON Schema for an intent type from its constructor parameters, with descriptions read
/// from matching properties.
/// </summary>
public static class IntentSchema
{
    /// <summary>The parameters of the intent's constructor with the most parameters.</summary>
    public static IReadOnlyList<ParameterInfo> Parameters(IntentDescriptor descriptor)
        => descriptor.Type.GetConstructors().OrderByDescending(constructor => constructor.GetParameters().Length).First().GetParameters();

    /// <summary>JSON Schema for an intent's parameters.</summary>
    public static JsonObject Of(IntentDescriptor descriptor)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var parameter in Parameters(descriptor))
        {
            // The property is looked up by the parameter's exact name, so a description is found
            // only when the names match, as in positional records.
            var property = descriptor.Type.GetProperty(parameter.Name!);
            var schema = TypeSchema(parameter.ParameterType);
            if (property?.GetCustomAttribute<DescriptionAttribute>()?.Description is { } description) schema["description"] = description;
            // Example: a parameter named TableId becomes the schema property "tableId".
            var name = JsonNamingPolicy.CamelCase.ConvertName(parameter.Name!);
            properties[name] = schema;
            // A parameter with a default value is optional; every other one is listed as required.
            if (!parameter.HasDefaultValue) required.Add(name);
        }
        var result = new JsonObject { ["type"] = "object", ["properties"] = properties };
        // The "required" key is omitted entirely when all parameters have defaults.
        if (required.Count > 0) result["required"] = required;
        return result;
    }

    private static JsonObject TypeSchema(Type type)
    {
        // Nullable value types are described by their underlying type, so int? maps to "integer".
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string)) return new() { ["type"] = "string" };
        if (type == typeof(bool)) return new() { ["type"] = "boolean" };
        // Only int and long map to "integer"; other integer types such as short fall through to
        // the plain object schema.
        if (type == typeof(int) || type == typeof(long)) return new() { ["type"] = "integer" };
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return new() { ["type"] = "number" };
        // Checked before the enumerable case, because dictionaries are enumerable too and would
        // otherwise be described as arrays.
        if (IsDictionary(type)) return new() { ["type"] = "object", ["additionalProperties"] = true };
        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            // Arrays use their element type, generic collections their first type argument, and a
            // non-generic enumerable falls back to string items; string itself never reaches here
            // because it matched earlier.
            var element = type.IsArray ? type.GetElementType()! : type.GetGenericArguments().FirstOrDefault() ?? typeof(string);
            return new() { ["type"] = "array", ["items"] = TypeSchema(element) };
        }
        // Any other type, including nested records and enums, is described only as an object, with
        // no properties.
        return new() { ["type"] = "object" };
    }

    /// <summary>Whether the type is, or implements, a generic <see cref="IReadOnlyDictionary{TKey,TValue}"/> or <see cref="IDictionary{TKey,TValue}"/>.</summary>
    public static bool IsDictionary(Type type)
        => type.GetInterfaces().Append(type).Any(candidate => candidate.IsGenericType &&
            candidate.GetGenericTypeDefinition() is var definition &&
            (definition == typeof(IReadOnlyDictionary<,>) || definition == typeof(IDictionary<,>)));
}

/// <summary>Registers the app's intents. Thin UI and tools talk to <see cref="IIntentRunner"/>; handlers own side effects.</summary>
public static class IntentServiceCollectionExtensions
{
    /// <summary>
    /// Registers everything as singletons, so each handler, gate and the runner exist once per
    /// service provider.
    /// </summary>
    public static IServiceCollection AddZalralixIntents(this IServiceCollection services)
    {
        services.AddSingleton<IIntentLog, RLogIntentLog>();
        services.AddSingleton<INavigationSurfaces, NavigationSurfaces>();
        services.AddSingleton<IGlobalNavigationTargets, GlobalNavigationTargets>();
        services.AddSingleton<NavigateHandler>();
        // The factory hands out the same NavigateHandler instance, so resolving it by concrete
        // type and as an IIntentHandler yields one object.
        services.AddSingleton<IIntentHandler>(provider => provider.GetRequiredService<NavigateHandler>());
        services.AddIntentHandler<CloseWindowHandler>();
        services.AddIntentHandler<ImportFileHandler>();
        services.AddSingleton<ITableWindows, TableWindows>();
        services.AddIntentHandler<SelectMeasurementsHandler>();
        services.AddIntentHandler<CompareMeasurementsHandler>();
        services.AddIntentHandler<RenameBundleHandler>();
        services.AddIntentHandler<DeleteBundleHandler>();
        services.AddIntentHandler<SetMeasurementFieldsHandler>();
        services.AddIntentHandler<ExportMeasurementImageHandler>();
        services.AddIntentHandler<GenerateSyntheticDataHandler>();
        services.AddIntentHandler<ListDatabasesHandler>();
        services.AddIntentHandler<SwitchDatabaseHandler>();
        services.AddIntentHandler<ConnectHubHandler>();
        services.AddIntentHandler<ConnectDeviceHandler>();
        services.AddIntentHandler<DisconnectDeviceHandler>();
        services.AddIntentHandler<ConnectAndMeasureHandler>();
        services.AddIntentHandler<ExecuteCalibrationHandler>();
        services.AddIntentHandler<ListJobTemplatesHandler>();
        services.AddIntentHandler<ListJobsHandler>();
        services.AddIntentHandler<GetJobHandler>();
        services.AddIntentHandler<StartJobHandler>();
        services.AddIntentHandler<OpenJobHandler>();
        services.AddIntentHandler<RecordJobValuesHandler>();
        services.AddIntentHandler<AnswerJobStepHandler>();
        services.AddIntentHandler<FinishJobHandler>();
        services.AddIntentHandler<ExportJobHandler>();
        services.AddIntentHandler<GetJobTemplateHandler>();
        services.AddIntentHandler<CreateJobTemplateHandler>();
        services.AddIntentHandler<UpdateJobTemplateHandler>();
        services.AddIntentHandler<GetImageLabHandler>();
        services.AddIntentHandler<SetImageLabHandler>();
        services.AddIntentHandler<ListImageLabSourcesHandler>();
        services.AddIntentHandler<ListImageLabStepsHandler>();
        services.AddIntentHandler<ListImageLabMarksHandler>();
        services.AddIntentHandler<SetImageLabMarksHandler>();
        services.AddIntentHandler<ListImageRecipesHandler>();
        services.AddIntentHandler<GetImageRecipeHandler>();
        services.AddIntentHandler<SaveImageRecipeHandler>();
        services.AddIntentHandler<DeleteImageRecipeHandler>();
        services.AddIntentHandler<RunImageRecipeHandler>();
        services.AddIntentHandler<ApplyImageRecipeToTableHandler>();
        services.AddIntentHandler<RemoveImageRecipeFromTableHandler>();
        services.AddIntentHandler<ListImageRecipeActivationsHandler>();
        services.AddIntentHandler<ListImageLabStepProjectsHandler>();
        services.AddIntentHandler<CreateImageLabStepProjectHandler>();
        services.AddIntentHandler<ReadImageLabStepFileHandler>();
        services.AddIntentHandler<WriteImageLabStepFileHandler>();
        services.AddIntentHandler<DeleteImageLabStepFileHandler>();
        services.AddSingleton<JobIntentConsent>();
        services.AddSingleton<IIntentConfirmation, AlertIntentConfirmation>();
        services.AddSingleton<IExternalRequests, ExternalRequests>();
        services.AddSingleton<IntentCatalog>();
        // TryAdd keeps any licence registration made earlier, so a host can supply its own.
        services.TryAddSingleton<IZalralixLicence, ZalralixLicence>();
        // Every IIntentGate registration is handed to the runner and asked before each handler's
        // prerequisites.
        services.AddSingleton<IIntentGate, LicenceIntentGate>();
        services.AddSingleton<IIntentRunner>(provider =>
        {
            // The runner receives all handlers and gates registered so far; the confirmation is
            // optional and resolved with GetService.
            var runner = new IntentRunner(provider.GetServices<IIntentHandler>(), provider.GetRequiredService<IIntentLog>(), provider.GetService<IIntentConfirmation>(),
                provider.GetServices<IIntentGate>());
            // Closing a surface drops that scope's history and cancels its foreground run.
            provider.GetRequiredService<INavigationSurfaces>().Closed += runner.ForgetScope;
            return runner;
        });
        return services;
    }

    /// <summary>
    /// Each call adds another IIntentHandler registration, and GetServices returns them all for the
    /// runner to key by intent type.
    /// </summary>
    public static IServiceCollection AddIntentHandler<THandler>(this IServiceCollection services) where THandler : class, IIntentHandler
        => services.AddSingleton<IIntentHandler, THandler>();
}
