namespace Jalsavo.SeltaVex.Services.Localization;

/// <summary>
/// An interface for the localization service.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Returns the language localization for the key provided.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <returns>Returns the localized string in the currently selected culture.</returns>
    string? GetStringFromKey(string key);

    /// <summary>
    /// Returns the language localization for the key provided and formats it using the given argument.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <param name="argument">An argument for the string format operation to the localized string.</param>
    /// <returns>Returns the localized string in the currently selected culture formatted with the given argument.</returns>
    string? GetStringFromKey(string key, object argument);

    /// <summary>
    /// Returns the language localization for the key provided and formats it using the given arguments.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <param name="arguments">An array of arguments for the string format operation to the localized string.</param>
    /// <returns>Returns the localized string in the currently selected culture formatted with the given arguments.</returns>
    string? GetStringFromKey(string key, object[] arguments);
}
