using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Services.Intents;

/// <summary>What a handler is given, beyond its own intent: identity, provenance and a place to leave a result</summary>
public sealed class IntentContext
{
    private readonly IntentRunner _runner;

    /// <summary>
    /// Whatever a handler puts here is what the result reports as its output; an empty dictionary
    /// makes the summary read as a plain "done".
    /// </summary>
    public Dictionary<string, object> Output { get; } = [];

    internal IntentContext(
        IntentRunner runner,
        string id,
        string? parentId,
        IntentStart start,
        IntentDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        _runner = runner;
        Id = id;
        ParentId = parentId;
        Start = start;
        Descriptor = descriptor;
        // History starts as the descriptor's and can be replaced by the handler, so the
        // descriptor's own value is not changed.
        History = descriptor.History;
        CancellationToken = cancellationToken;
    }

    public string Id { get; }
    public string? ParentId { get; }

    /// <summary>Where and how this intent was started</summary>
    public IntentStart Start { get; }

    /// <summary>
    /// Origin and Scope read through Start on every access, so they always agree with it.
    /// </summary>
    public IntentOrigin Origin => Start.Origin;

    public string Scope => Start.Scope;

    public IntentDescriptor Descriptor { get; }
    public CancellationToken CancellationToken { get; }

    /// <summary>Undo information a handler attaches to its result, starting from the descriptor's</summary>
    public IntentHistory? History { get; set; }

    /// <summary>Says what the intent is doing, for the log</summary>
    public void Step(string description) => _runner.Log.Step(this, description);

    /// <summary>Performs a child intent inside this one</summary>
    public Task<IntentResult> RunAsync(IIntent intent) => _runner.RunChildAsync(intent, this, null);

    /// <summary>Performs a child intent in <paramref name="scope"/></summary>
    public Task<IntentResult> RunAsync(IIntent intent, string scope) => _runner.RunChildAsync(intent, this, scope);
}
