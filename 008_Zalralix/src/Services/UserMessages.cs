using Microsoft.Extensions.Localization;

namespace Zalralix.Services;

/// <summary>
/// Renders exceptions for display to the user.
/// </summary>
public static class UserMessages
{
    /// <summary>
    /// The text to present for <paramref name="exception"/>: localized for the current culture when it is a
    /// <see cref="UserMessageException"/>, its raw message otherwise.
    /// </summary>
    public static string For(System.Exception exception, IStringLocalizer localizer)
    {
        // Only UserMessageException carries a template; any other exception shows its message
        // unlocalized.
        if (exception is not UserMessageException userMessageException)
        {
            return exception.Message;
        }

        // The template is the lookup key and Arguments fill its placeholders for the current
        // culture.
        return localizer[userMessageException.Template, userMessageException.Arguments];
    }
}
