using System.Text.RegularExpressions;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// One console line.
/// </summary>
public sealed record ConsoleLine(string Text, ConsoleLevel Level)
{
    /// <summary>
    /// Gets a value indicating whether the line is debug output.
    /// </summary>
    public bool IsDebug => Level == ConsoleLevel.Debug;

    /// <summary>
    /// Gets a value indicating whether the line is a warning.
    /// </summary>
    public bool IsWarning => Level == ConsoleLevel.Warning;

    /// <summary>
    /// Gets a value indicating whether the line is an error.
    /// </summary>
    public bool IsError => Level == ConsoleLevel.Error;

    /// <summary>
    /// Gets a value indicating whether the line is a Control Panel note.
    /// </summary>
    public bool IsNote => Level == ConsoleLevel.Note;
}

/// <summary>
/// Classifies console lines and keeps soft wrapped lines with the level above.
/// </summary>
public sealed partial class ConsoleLineParser
{
    /// <summary>
    /// Lines before any level tag are treated as info.
    /// </summary>
    private ConsoleLevel _lastLevel = ConsoleLevel.Info;

    /// <summary>
    /// Parses a console line.
    /// </summary>
    /// <param name="text">The console text.</param>
    /// <returns>The parsed line.</returns>
    public ConsoleLine Parse(string text)
    {
        // Panel notes are matched by prefix and do not change the carried level for following
        // lines.
        if (text.StartsWith("[Control Panel]", StringComparison.Ordinal))
            return new(text, ConsoleLevel.Note);

        Match match = LevelPattern().Match(text);
        if (match.Success)
        {
            _lastLevel = match.Groups[1].Value switch
            {
                "VRB" or "DBG" => ConsoleLevel.Debug,
                "WRN" => ConsoleLevel.Warning,
                "ERR" or "FTL" => ConsoleLevel.Error,
                _ => ConsoleLevel.Info
            };
        }

        // A line without a level tag takes the level of the last tagged line, so wrapped or
        // multi-line output stays with its entry.
        return new(text, _lastLevel);
    }

    /// <summary>
    /// The level must be the last word inside the leading bracket, as in "[12:00:01 WRN]"; a tag
    /// later in the line is not recognised.
    /// </summary>
    [GeneratedRegex(@"^\[[^\]]*?\b(VRB|DBG|INF|WRN|ERR|FTL)\]")]
    private static partial Regex LevelPattern();
}
