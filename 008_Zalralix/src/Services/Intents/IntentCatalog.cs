using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalralix.Services.Intents;

/// <summary>The intents Zalralix knows: one descriptor for each intent type a registered <see cref="IIntentHandler"/> handles</summary>
public sealed class IntentCatalog
{
    /// <summary>
    /// Ordinal keys, so lookups by name are case sensitive even though argument property names are
    /// not.
    /// </summary>
    private readonly Dictionary<string, IntentDescriptor> _byName;

    public IntentCatalog(IEnumerable<IIntentHandler> handlers)
    {
        _byName = new Dictionary<string, IntentDescriptor>(StringComparer.Ordinal);

        // Each intent type reachable once no matter how many handlers are registered for it
        foreach (var descriptor in handlers.Select(handler => IntentDescriptor.Of(handler.IntentType)).DistinctBy(descriptor => descriptor.Type))
        {
            // The same name for the same type is skipped silently; only a different type under an
            // existing name throws.
            if (_byName.TryAdd(descriptor.Name, descriptor))
            {
                continue;
            }

            // Two intent types share a name, so the model could not tell them apart. Fail at start rather than run the wrong one
            if (_byName[descriptor.Name].Type != descriptor.Type)
            {
                throw new InvalidOperationException($"Intent name '{descriptor.Name}' is used by both {_byName[descriptor.Name].Type.Name} and {descriptor.Type.Name}.");
            }
        }
    }

    public IReadOnlyCollection<IntentDescriptor> Intents => _byName.Values;

    /// <summary>The descriptor registered under <paramref name="name"/>, or <c>null</c> when the app has no such intent</summary>
    public IntentDescriptor? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>Builds the intent <paramref name="name"/> asks for, from <paramref name="arguments"/> the model produced</summary>
    /// <param name="arguments">A JSON object whose properties match the intent's public properties. Missing or null amounts to no input.</param>
    /// <exception cref="ArgumentException">Unknown intent name, or <paramref name="arguments"/> does not match the intent's shape</exception>
    public IIntent Create(string name, JsonElement? arguments = null)
    {
        // The error lists every known name in sorted order so the caller can correct the request.
        var descriptor = Find(name) ?? throw new ArgumentException($"Unknown intent '{name}'. Known intents: {string.Join(", ", _byName.Keys.Order())}.");
        // Anything other than a JSON object, including null, an array or a missing element, is
        // read as an empty object, giving the intent its defaults.
        var json = arguments is { ValueKind: JsonValueKind.Object } value ? value.GetRawText() : "{}";

        // A JSON null literal deserializes to null and is reported as unreadable; shape mismatches
        // surface as exceptions from the serializer.
        return (IIntent)(JsonSerializer.Deserialize(json, descriptor.Type, Options) ?? throw new ArgumentException($"Arguments for '{name}' could not be read."));
    }

    // Property names are matched without regard to case, so camelCase arguments fill PascalCase properties
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
