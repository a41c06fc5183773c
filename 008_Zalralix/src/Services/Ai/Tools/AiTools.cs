using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Tools;

/// <summary>One model-callable function and how safe it is to let it run.</summary>
public sealed record AiTool(AIFunction Function, AiToolAccess Access, string Title)
{
    /// <summary>
    /// The name comes from the attribute through the factory options, not from the method name.
    /// </summary>
    public string Name => Function.Name;

    /// <summary>Writes need the user's say-so; everything else runs inside the turn.</summary>
    public bool RequiresPermission => Access == AiToolAccess.Write;
}

/// <summary>
/// An <see cref="IAiToolset"/> over the object's <c>[AiTool]</c> methods.
/// </summary>
/// <remarks>
/// Each method's <see cref="DescriptionAttribute"/> is what the model reads on every call, so
/// writing a good one is most of the work; the catalog refuses to register a method without it.
/// </remarks>
public abstract class AiToolset : IAiToolset
{
    /// <summary>
    /// Cached once per instance; tools are bound to this instance's methods.
    /// </summary>
    private IReadOnlyList<AiTool>? _tools;

    public IReadOnlyList<AiTool> Tools => _tools ??= AiToolCatalog.FromInstance(this);
}

/// <summary>Marks a method as a tool the AI can call.</summary>
/// <param name="name">
/// The name the model calls - snake_case, because that is what the models were trained on.
/// </param>
/// <param name="title">What the tool does, the way the user phrases it - shown to the user.</param>
/// <param name="access">Writes ask the user first; everything else just runs.</param>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AiToolAttribute(string name, string title, AiToolAccess access = AiToolAccess.Read) : Attribute
{
    public string Name { get; } = name;
    public string Title { get; } = title;
    public AiToolAccess Access { get; } = access;
}

/// <summary>
/// Finds the <see cref="AiToolAttribute"/> methods on an object and turns them into
/// <see cref="AiTool"/>s.
/// </summary>
public static class AiToolCatalog
{
    /// <summary>
    /// Parameters the model has no business in: it can't invent a token, a services container or
    /// an argument bag meaningfully, so they're supplied at call time and left out of the schema.
    /// </summary>
    private static readonly HashSet<Type> InjectedParameterTypes =
    [
        typeof(CancellationToken),
        typeof(AIFunctionArguments),
        typeof(IServiceProvider),
    ];

    /// <summary>
    /// NonPublic is included so that private methods such as GetApplicationState are found. Static
    /// methods are not scanned.
    /// </summary>
    private const System.Reflection.BindingFlags Methods =
        System.Reflection.BindingFlags.Instance |
        System.Reflection.BindingFlags.Public |
        System.Reflection.BindingFlags.NonPublic;

    /// <summary>Creates the tools over one instance's <c>[AiTool]</c> methods.</summary>
    public static IReadOnlyList<AiTool> FromInstance(object target) =>
        Discover(target.GetType(), (method, options) => AIFunctionFactory.Create(method, target, options));

    /// <summary>
    /// Creates the tools over a type's <c>[AiTool]</c> methods, resolving the instance at call
    /// time. For toolsets that aren't a class of their own - a window is the one.
    /// </summary>
    public static IReadOnlyList<AiTool> FromType(Type type, Func<AIFunctionArguments, object> resolveInstance) =>
        Discover(type, (method, options) => AIFunctionFactory.Create(method, resolveInstance, options));

    /// <summary>
    /// Sorting by name makes the tool order stable across runs, whatever order reflection returns
    /// the methods in.
    /// </summary>
    private static IReadOnlyList<AiTool> Discover(Type type, Func<System.Reflection.MethodInfo, AIFunctionFactoryOptions, AIFunction> create) =>
        // Ordinal: tool names are identifiers, and a culture-sensitive alphabet is wrong - and
        // changes under an upgrade - the moment one of them is not pure ASCII.
        type.GetMethods(Methods)
            .Select(method => (method, attribute: method.GetCustomAttribute<AiToolAttribute>()))
            .Where(entry => entry.attribute is not null)
            .OrderBy(entry => entry.attribute!.Name, StringComparer.Ordinal)
            .Select(entry =>
            {
                // Non-null, because the entries without the attribute were filtered out above.
                var attribute = entry.attribute!;
                // Checks the descriptions while the list is being built, so a missing one throws
                // when the tool list is first read, not on a call.
                var options = new AIFunctionFactoryOptions
                {
                    Name = attribute.Name,
                    Description = RequireDescriptions(type, entry.method, attribute.Name),
                };

                // Title and Access come only from the attribute; the function itself knows nothing
                // of permissions.
                return new AiTool(create(entry.method, options), attribute.Access, attribute.Title);
            })
            .ToList();

    /// <summary>
    /// The parameters are the declaration the model sees. One without a description is one the
    /// model can't thoughtfully populate - it guesses from the name alone, and the call still
    /// parses. Injected parameters - <see cref="CancellationToken"/>,
    /// <see cref="AIFunctionArguments"/> and <see cref="IServiceProvider"/> - are supplied at
    /// call time and left out of the schema, so they're exempt.
    /// </summary>
    private static string RequireDescriptions(Type type, System.Reflection.MethodInfo method, string toolName)
    {
        var description = method.GetCustomAttribute<DescriptionAttribute>()?.Description;

        if (string.IsNullOrWhiteSpace(description))
            throw new InvalidOperationException($"AI tool '{toolName}' ({type.Name}.{method.Name}) needs a [Description].");

        // Matches the exact parameter type, so a subtype of an injected type still needs a
        // description.
        var parameter = method.GetParameters()
            .Where(parameter => !InjectedParameterTypes.Contains(parameter.ParameterType))
            .FirstOrDefault(parameter => string.IsNullOrWhiteSpace(parameter.GetCustomAttribute<DescriptionAttribute>()?.Description));

        // Reports only the first undescribed parameter; fixing it can reveal the next one.
        if (parameter is not null)
            throw new InvalidOperationException($"Parameter '{parameter.Name}' of AI tool '{toolName}' ({type.Name}.{method.Name}) needs a [Description].");

        return description;
    }
}

/// <summary>Context entries the chat puts on a turn's <see cref="AIFunctionArguments"/>.</summary>
public static class AiToolContext
{
    /// <summary>
    /// A private object key, so no other code can read or overwrite this entry by using a matching
    /// string.
    /// </summary>
    private static readonly object SessionKeyEntry = new();

    /// <summary>
    /// Marks a turn as the one aiming tools at "the window this chat sits in". Set by the chat,
    /// not the model: it rides in the context, and the schema never grows a corresponding parameter.
    /// </summary>
    public static void SetSessionKey(AIFunctionArguments arguments, string sessionKey) =>
        (arguments.Context ??= new Dictionary<object, object?>())[SessionKeyEntry] = sessionKey;

    /// <summary>
    /// A value that isn't a string reads as null, which is the same as no hosting session.
    /// </summary>
    public static string? GetSessionKey(AIFunctionArguments arguments) =>
        arguments.Context?.TryGetValue(SessionKeyEntry, out var value) == true ? value as string : null;

    private static readonly object PresenterEntry = new();

    /// <summary>Where charts and tables of this turn are shown: the chat the turn runs in.</summary>
    public static void SetPresenter(AIFunctionArguments arguments, IAiPresenter presenter) =>
        (arguments.Context ??= new Dictionary<object, object?>())[PresenterEntry] = presenter;

    /// <summary>The turn's presenter; a tool called outside a chat cannot show anything.</summary>
    public static IAiPresenter RequirePresenter(AIFunctionArguments arguments) =>
        arguments.Context?.TryGetValue(PresenterEntry, out var value) == true && value is IAiPresenter presenter
            ? presenter
            : throw new InvalidOperationException("Charts and tables can only be shown in a chat.");
}

/// <summary>Shows a chart or table the assistant made in the chat.</summary>
public interface IAiPresenter
{
    void ShowChart(Zalralix.Services.Ai.Presentation.AiChart chart);

    void ShowTable(Zalralix.Services.Ai.Presentation.AiTable table);
}
