namespace Zalralix.Services.ImageLab;

/// <summary>One completion suggestion for the script editor</summary>
public sealed record ScriptCompletionItem(string DisplayText, string InsertText, string Kind, string? Detail = null);
