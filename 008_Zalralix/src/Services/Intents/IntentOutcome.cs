/*
 * Four ways an intent run can end; Completed is the default zero value.
 */
namespace Zalralix.Services.Intents;

public enum IntentOutcome
{
    Completed,
    Blocked,
    Cancelled,
    Failed
}
