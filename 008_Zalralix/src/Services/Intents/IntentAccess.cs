/*
 * Whether an intent reads or writes; Read is the zero default.
 */
namespace Zalralix.Services.Intents;

public enum IntentAccess
{
    Read,
    Write
}
