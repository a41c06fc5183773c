using System.Text.Json.Serialization;

namespace Zalralix.Services.Open;

/// <summary>
/// Source-generated JSON contract for <see cref="OpenPlacesStore.State"/>, written indented.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(OpenPlacesStore.State))]
internal sealed partial class OpenPlacesJsonContext : JsonSerializerContext;
