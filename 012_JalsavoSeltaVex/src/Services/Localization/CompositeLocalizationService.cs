namespace Jalsavo.SeltaVex.Services.Localization;

/// <summary>
/// Looks a key up in each service in turn and returns the first text found; null when none has it.
/// </summary>
public class CompositeLocalizationService : ILocalizationService
{
    private readonly ILocalizationService[] services;

    public CompositeLocalizationService(params ILocalizationService[] services)
    {
        this.services = services;
    }

    public string? GetStringFromKey(string key) => services.Select(s => s.GetStringFromKey(key)).FirstOrDefault(t => t != null);

    public string? GetStringFromKey(string key, object argument) => services.Select(s => s.GetStringFromKey(key, argument)).FirstOrDefault(t => t != null);

    public string? GetStringFromKey(string key, object[] arguments) => services.Select(s => s.GetStringFromKey(key, arguments)).FirstOrDefault(t => t != null);
}
