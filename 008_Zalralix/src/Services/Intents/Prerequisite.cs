/*
 * Records whether a named requirement holds; Unmet adds a reason and an optional remedy intent,
 * Met leaves both null.
 */
namespace Zalralix.Services.Intents;

public sealed record Prerequisite(
    string Name,
    bool Satisfied,
    string? Reason = null,
    IIntent? Remedy = null)
{
    public static Prerequisite Met(string name) => new(name, true);

    public static Prerequisite Unmet(
        string name,
        string reason,
        IIntent? remedy = null) => new(name, false, reason, remedy);
}
