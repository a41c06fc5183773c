/*
 * Records finished intents with their result and elapsed time, single steps, and duplicate
 * requests.
 */
namespace Zalralix.Services.Intents;

public interface IIntentLog
{
    void Finished(IntentResult result, IIntent intent, IntentStart start, string parentId, TimeSpan elapsed);
    void Step(IntentContext context, string description);
    void Duplicate(IIntent intent, IntentStart start, string requestId);
}
