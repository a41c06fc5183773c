/*
 * Runs intents and keeps per-scope history, which BackAsync, CanGoBack, History and ForgetScope
 * read or clear.
 */
namespace Zalralix.Services.Intents;

public interface IIntentRunner
{
    Task<IntentResult> RunAsync(IIntent intent, IntentStart start);
    Task<IntentResult> BackAsync(string scope, IntentOrigin origin);
    bool CanGoBack(string scope);
    IReadOnlyList<IIntent> History(string scope);
    void ForgetScope(string scope);
}
