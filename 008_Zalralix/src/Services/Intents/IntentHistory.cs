/*
 * How a run affects history: push, replace, or leave it unchanged.
 */
namespace Zalralix.Services.Intents;

public enum IntentHistory
{
    Push,
    Replace,
    None
}
