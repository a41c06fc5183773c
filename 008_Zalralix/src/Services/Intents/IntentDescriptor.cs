/*
 * Builds an intent's description record from the attributes on its class, throwing
 * InvalidOperationException when the Intent or Description attribute is missing. It also works out
 * the right a caller needs, from the declared special right or else from the access.
 */
using System.ComponentModel;
using System.Reflection;

namespace Zalralix.Services.Intents;

public sealed record IntentDescriptor(
    Type Type,
    string Name,
    string Title,
    string Description,
    IntentAccess Access,
    IntentHistory History,
    IntentSpecialRight Needs = IntentSpecialRight.None)
{
    /// <summary>The right a caller needs for this intent: the special one it declares, else its access.</summary>
    public IntentRight Right => Needs switch
    {
        IntentSpecialRight.Delete => IntentRight.Delete,
        IntentSpecialRight.SwitchDatabase => IntentRight.SwitchDatabase,
        IntentSpecialRight.Code => IntentRight.Code,
        _ => Access == IntentAccess.Write ? IntentRight.Write : IntentRight.Read,
    };

    public static IntentDescriptor Of(Type type)
    {
        var attribute = type.GetCustomAttribute<IntentAttribute>()
                        ?? throw new InvalidOperationException(
                            $"Intent '{type.Name}' needs an [Intent] attribute.");

        string description = type.GetCustomAttribute<DescriptionAttribute>()?.Description
                             ?? throw new InvalidOperationException(
                                 $"Intent '{type.Name}' needs a [Description].");

        // Needs passes straight through, so a declared special right such as Delete replaces the
        // access-based right in Right; any access other than Write yields Read.
        return new IntentDescriptor(type, attribute.Name, attribute.Title, description, attribute.Access, attribute.History, attribute.Needs);
    }
}
