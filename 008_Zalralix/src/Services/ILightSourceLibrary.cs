namespace Zalralix.Services;

/// <summary>
/// Light source library entry points - a light source is one definition
/// addressed by its label.
/// </summary>
public interface ILightSourceLibrary
{
    /// <summary>Every stored light source.</summary>
    Task<IReadOnlyList<LightSource>> GetAll();

    /// <summary>Imports one light source.</summary>
    Task<LightSource> Import(string name, string text, string source);

    /// <summary>
    /// Imports every light source a file holds.
    /// </summary>
    Task<IReadOnlyList<LightSource>> ImportAll(string name, string text, string source);

    /// <summary>Removes one by label.</summary>
    Task Delete(string label);

    /// <summary>Registers the stored light sources for use.</summary>
    Task RegisterAll();
}
