using Microsoft.Extensions.Localization;
using Jalsavo.SeltaVex.Services.Localization;

namespace Zalralix.Services;

/// <summary>
/// The CorUI label seam over .NET's localizer. Its labels are looked up under the app's own
/// type, so CorUI labels resolve through the same string localizer and culture Blazor already
/// sets; keys missing from the resources give null.
/// </summary>
public sealed class StringLocalizerLocalizationService : ILocalizationService
{
    /// <summary>
    /// Resolving under the app's own type makes CorUI keys share the app's resource files.
    /// </summary>
    private readonly IStringLocalizer<global::Zalralix.Global> localizer;

    public StringLocalizerLocalizationService(IStringLocalizer<global::Zalralix.Global> localizer)
    {
        this.localizer = localizer;
    }

    public string? GetStringFromKey(string key)
    {
        var value = localizer[key];
        // ResourceNotFound is mapped to null so callers can tell a missing key from the
        // localizer's fallback text, which is the key itself.
        return value.ResourceNotFound ? null : value.Value;
    }

    public string? GetStringFromKey(string key, object argument)
    {
        var value = localizer[key, argument];
        // The argument is formatted into the found string by the localizer; a missing key still
        // gives null.
        return value.ResourceNotFound ? null : value.Value;
    }

    public string? GetStringFromKey(string key, object[] arguments)
    {
        var value = localizer[key, arguments];
        return value.ResourceNotFound ? null : value.Value;
    }
}
