namespace Zalralix.Components.Ai;

/// <summary>
/// Raised by <see cref="AiAssistButton"/> once the user has reviewed the preview and clicked Apply.
/// The parent component consumes <see cref="Prompt"/>/<see cref="Result"/>/<see cref="Model"/> to
/// update its own state.
/// </summary>
public sealed record AiAssistApplied(string Prompt, string Result, string Model);
