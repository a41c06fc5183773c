namespace CorUI.Controls;

/// <summary>
/// Describes a keyboard shortcut and its action.
/// </summary>
public sealed class HotKeyBinding
{
    /// <summary>
    /// Gets a key value as defined by the browser key normalization, for example <c>1</c>, <c>n</c>, or <c>F5</c>.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Gets a value indicating whether Ctrl must be pressed.
    /// </summary>
    public bool Ctrl { get; init; }

    /// <summary>
    /// Gets a value indicating whether Shift must be pressed.
    /// </summary>
    public bool Shift { get; init; }

    /// <summary>
    /// Gets a value indicating whether Alt must be pressed.
    /// </summary>
    public bool Alt { get; init; }

    /// <summary>
    /// Gets a value indicating whether the shortcut also fires while an input or select has focus.
    /// </summary>
    public bool AllowInInputs { get; init; }

    /// <summary>
    /// Gets a value indicating whether the shortcut also fires while a dialog has focus.
    /// </summary>
    public bool AllowInDialogs { get; init; }

    /// <summary>
    /// Gets the action executed when the shortcut fires.
    /// </summary>
    public required Func<Task> Action { get; init; }
}
