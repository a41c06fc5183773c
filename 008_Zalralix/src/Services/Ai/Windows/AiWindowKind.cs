using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace Zalralix.Services.Ai.Windows;

/// <summary>
/// What an instance of the window class *is*, as opposed to which instance this is.
/// </summary>
/// <remarks>
/// The window identifies the instance, this identifies the type, and it is what the AI sees in its
/// tool list. It carries no address: the address is the instance's own <see cref="AiWindow.Id"/>.
/// </remarks>
public sealed record AiWindowKind(string DisplayName, string Description)
{
    /// <summary>The kind of a window type, resolved once and reused for every instance.</summary>
    public static AiWindowKind Of(Type windowType) =>
        Cache.GetOrAdd(windowType, static type =>
        {
            // The lookup runs inside the cache factory, so a type without the attribute throws on
            // every call rather than being cached as a failure.
            var displayName = type.GetCustomAttribute<AiWindowAttribute>()?.DisplayName
                ?? throw new InvalidOperationException($"AI window '{type.Name}' needs an [AiWindow] attribute.");
            // An empty description passes here, because only a missing attribute gives null.
            var description = type.GetCustomAttribute<DescriptionAttribute>()?.Description
                ?? throw new InvalidOperationException($"AI window '{type.Name}' needs a [Description].");

            return new AiWindowKind(displayName, description);
        });

    /// <summary>
    /// Keyed by the exact runtime type, so a derived window class resolves its own attributes, not
    /// its base's.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, AiWindowKind> Cache = new();
}

/// <summary>Names a window the assistant can see and act in, as the user calls it.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AiWindowAttribute(string displayName) : Attribute
{
    public string DisplayName { get; } = displayName;
}
