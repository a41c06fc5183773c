/*
 * Holds the application scope name, the string app, as a constant.
 */
namespace Zalralix.Services.Intents;

public static class IntentScopes
{
    public const string Application = "app";
}
