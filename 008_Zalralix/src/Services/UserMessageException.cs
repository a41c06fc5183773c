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

    /// <summary>The message as it is shown.</summary>
    public UserMessage Text { get; }

    public UserMessageException(UserMessage text, Exception? inner = null)
        : base(text.ToString(), inner)
    {
        Text = text;
        Template = text.Template;
        Arguments = text.Arguments;
    }

    public UserMessageException(string template, params object[] arguments)
        : this(new UserMessage(template, arguments ?? []))
    {
    }

    public UserMessageException(Exception inner, string template, params object[] arguments)
        : this(new UserMessage(template, arguments ?? []), inner)
    {
    }
}
