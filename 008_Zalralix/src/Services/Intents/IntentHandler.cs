namespace Zalralix.Services.Intents;

/// <summary>Performs the capability behind <typeparamref name="TIntent"/></summary>
public abstract class IntentHandler<TIntent> : IIntentHandler where TIntent : IIntent
{
    /// <summary>
    /// The catalog builds its descriptors from this type, so each handler contributes exactly one
    /// intent.
    /// </summary>
    public Type IntentType => typeof(TIntent);

    /// <summary>Do the capability</summary>
    protected abstract Task RunAsync(TIntent intent, IntentContext context);

    /// <summary>What would stop this intent completing, checked without running it</summary>
    /// <remarks>Override to report unmet prerequisites, each of which may name an intent that would fix what is missing. An unmet prerequisite is not an error coming out of <see cref="RunAsync"/>, which is for when an attempt fails part way through.</remarks>
    protected virtual ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(TIntent intent, IntentContext context) => ValueTask.FromResult<IReadOnlyList<Prerequisite>>([]);

    /// <summary>
    /// The cast assumes the caller routes only intents of IntentType here; any other type throws
    /// InvalidCastException.
    /// </summary>
    ValueTask<IReadOnlyList<Prerequisite>> IIntentHandler.CheckAsync(IIntent intent, IntentContext context) => CheckAsync((TIntent)intent, context);

    /// <summary>
    /// Same routing rule as the check: a mismatched intent throws InvalidCastException before
    /// running.
    /// </summary>
    Task IIntentHandler.RunAsync(IIntent intent, IntentContext context) => RunAsync((TIntent)intent, context);
}
