using System.Globalization;
using Microsoft.Extensions.Localization;

namespace Zalralix.Services;

/// <summary>
/// Text the analysis builds, carrying the arguments it was built from so it can be said in the
/// interface language the person chose.
///
/// A sentence concatenated from localised parts stays in the language it was assembled in. This
/// is the value to hand the interface instead: a message is translated at the point it is shown,
/// against <see cref="Template"/>, or, for verbatim text, printed as it stands.
/// </summary>
public sealed class UserMessage
{
    private readonly Func<IStringLocalizer, string>? _translate;
    private readonly bool _verbatim;

    public UserMessage(string template, params object[] arguments)
    {
        Template = template;
        Arguments = arguments;
    }

    /// <summary>
    /// The arguments are left empty, so Localize and ToString never format this kind of message.
    /// </summary>
    private UserMessage(string text, Func<IStringLocalizer, string>? translate, bool verbatim)
    {
        Template = text;
        _translate = translate;
        _verbatim = verbatim;
        Arguments = [];
    }

    /// <summary>The English sentence the message is built around, with its positional markers.</summary>
    public string Template { get; }

    /// <summary>What the template is filled with when it is said, each of them themselves said in
    /// the interface language when it is a message.</summary>
    public object[] Arguments { get; }

    /// <summary>
    /// Text that is already in the one language it will ever be shown in, and is printed as it
    /// stands: an exception's own words, a Unix path, the name a person gave a file.
    /// </summary>
    public static UserMessage Verbatim(string text) => new(text, null, verbatim: true);

    /// <summary>
    /// Text built from parts that are each translated on their own. <paramref name="english"/> is
    /// the sentence the message is stored and logged as, and <paramref name="translate"/> says it
    /// in the interface language.
    /// </summary>
    public static UserMessage Computed(string english, Func<IStringLocalizer, string> translate) =>
        new(english, translate, verbatim: false);

    /// <summary>
    /// Each part said on its own in the interface language and joined, the same way every time,
    /// so the translation keeps the separator as well as the parts.
    /// </summary>
    public static UserMessage Join(string separator, IEnumerable<UserMessage> parts)
    {
        List<UserMessage> items = [.. parts];
        // The English form joins each part's ToString, while the translated form joins each part
        // localised. The list is materialised once so both forms see the same parts.
        return Computed(string.Join(separator, items),
            localizer => string.Join(separator, items.Select(part => part.Localize(localizer))));
    }

    /// <summary>
    /// The words to record or send for a failure: a <see cref="UserMessageException"/> carries
    /// one, and anything else is read as-is rather than wrapped.
    /// </summary>
    public static UserMessage Of(Exception exception) =>
        exception is UserMessageException user ? user.Text : Verbatim(exception.Message);

    /// <summary>Says the message in the interface language.</summary>
    public string Localize(IStringLocalizer localizer)
    {
        // Verbatim text comes first, so it is never looked up as a resource key.
        if (_verbatim)
        {
            return Template;
        }
        if (_translate is not null)
        {
            return _translate(localizer);
        }

        return Arguments.Length == 0
            ? localizer[Template]
            : localizer[Template, Arguments.Select(argument => argument is UserMessage message
                ? (object)message.Localize(localizer)
                : argument).ToArray()];
    }

    /// <summary>
    /// This gives the English form for logs. Invariant culture keeps numbers independent of the
    /// machine's settings.
    /// </summary>
    public override string ToString() => _verbatim || _translate is not null || Arguments.Length == 0
        ? Template
        : string.Format(CultureInfo.InvariantCulture, Template, Arguments);
}
