namespace CorUI.Wpf;

/// <summary>
/// Which input box an alert window shows. Plain is the same plain text box as Text.
/// </summary>
public enum InputMode
{
    None,
    Text,
    Secure,
    Plain = Text
}
