using System.Globalization;
using System.Resources;
using Jalsavo.SeltaVex.Services.Localization;

namespace Jalsavo.SeltaVex.Resources;

/// <summary>
/// An <see cref="ILocalizationService"/> over a <see cref="ResourceManager"/>, in the current UI culture;
/// keys missing from the resources give null.
/// </summary>
public class ResourceManagerLocalizationService : ILocalizationService
{
    private readonly ResourceManager resourceManager;

    public ResourceManagerLocalizationService(ResourceManager resourceManager)
    {
        this.resourceManager = resourceManager;
    }

    public string? GetStringFromKey(string key) => resourceManager.GetString(key, CultureInfo.CurrentUICulture);

    public string? GetStringFromKey(string key, object argument) => GetStringFromKey(key, [argument]);

    public string? GetStringFromKey(string key, object[] arguments)
    {
        var text = GetStringFromKey(key);
        return text is null ? null : string.Format(CultureInfo.CurrentCulture, text, arguments);
    }
}
