namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;

/// <summary>
/// How serious a published error code is.
/// </summary>
public enum ErrorLevel
{
    Information,
    Warning,
    Error
}

/// <summary>
/// The published number, text and level of an error code.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class MessageAttribute(int code, string text, ErrorLevel level) : Attribute
{
    public int Code { get; } = code;
    public string Text { get; } = text;
    public ErrorLevel Level { get; } = level;
}
