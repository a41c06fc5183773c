namespace Zalralix.Components;

/// <summary>
/// One diagnostic reported for the code editor — a line and column, a message and whether
/// it is an error or a warning.
/// </summary>
public sealed record EditorDiagnostic(int Line, int Column, string Message, bool IsError = true);
