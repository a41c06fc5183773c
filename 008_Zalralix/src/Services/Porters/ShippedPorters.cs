using System.Reflection;
using System.Text.Json;

namespace Zalralix.Services.Porters;

/// <summary>One importer Zalralix delivers already built: its identity and the hash of the source it was built from.</summary>
public sealed record ShippedPorter(string Id, string ContentHash, string? LicenceFeatureId = null);

/// <summary>The importers delivered already built, read from the shipped-porters manifest embedded in the application's resources.</summary>
public static class ShippedPorters
{
    private const string ResourceName = "Zalralix.ShippedPorters.json";

    /// <summary>Every shipped importer, by id, with its built-source hash.</summary>
    public static IReadOnlyList<ShippedPorter> BuiltIn()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            // A missing resource or unreadable manifest gives an empty list rather than an
            // exception, so no shipped importer is listed.
            return stream is null ? [] : JsonSerializer.Deserialize<List<ShippedPorter>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
