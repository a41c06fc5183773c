/*
 * Asks asynchronously whether an intent may go ahead, answering true or false.
 */
namespace Zalralix.Services.Intents;

public interface IIntentConfirmation
{
    Task<bool> ConfirmAsync(IntentDescriptor descriptor, IIntent intent, IntentStart start, CancellationToken cancellationToken);
}
