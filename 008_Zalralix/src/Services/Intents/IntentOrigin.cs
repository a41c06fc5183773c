/*
 * Ten sources an intent can come from; User is the zero default.
 */
namespace Zalralix.Services.Intents;

public enum IntentOrigin
{
    User,
    Ai,
    DeepLink,
    External,
    Agent,
    Api,
    Onboard,
    SerialWire,
    UserInterface,
    Voice
}
