/*
 * Handles one intent type: CheckAsync lists prerequisites, and RunAsync carries the intent out.
 */
namespace Zalralix.Services.Intents;

public interface IIntentHandler
{
    Type IntentType { get; }
    ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(IIntent intent, IntentContext context);
    Task RunAsync(IIntent intent, IntentContext context);
}
