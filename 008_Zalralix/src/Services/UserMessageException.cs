namespace Zalralix.Services;
/// <summary>
/// An exception that carries a message intended for a user: its body is a localizer template rather
/// than localized text, so the recipient's locale is resolved where the exception is displayed
/// (<see cref="UserMessages.For"/>) instead of at the point of failure.
/// </summary>
public sealed class UserMessageException : System.InvalidOperationException
{
    /// <summary>The localizer template, or any other message when <see cref="Arguments"/> is irrelevant.</summary>
    public string Template { get; }

    /// <summary>Arguments substituted into <see cref="Template"/> when it is localized for display.</summary>
    public object[] Arguments { get; }

    public UserMessageException(string template, params object[] arguments)
        : base(arguments is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, template, arguments) : template)
    {
        Template = template;
        Arguments = arguments ?? [];
    }

    public UserMessageException(Exception inner, string template, params object[] arguments)
        : base(arguments is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, template, arguments) : template, inner)
    {
        Template = template;
        Arguments = arguments ?? [];
    }
}
