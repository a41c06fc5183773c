/*
 * Declares an intent's name and title on its class; access, history and special right are optional
 * init values, history defaulting to None.
 */
namespace Zalralix.Services.Intents;

[AttributeUsage(AttributeTargets.Class)]
public sealed class IntentAttribute : Attribute
{
    public IntentAttribute(string name, string title)
    {
        Name = name;
        Title = title;
        History = IntentHistory.None;
    }

    public string Name { get; }

    public string Title { get; }

    public IntentAccess Access { get; init; }

    public IntentHistory History { get; init; }

    public IntentSpecialRight Needs { get; init; }
}
