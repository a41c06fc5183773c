/*
 * Holds hex colour strings for profile structure kinds; as constants, their values compile into
 * callers.
 */
namespace Zalralix.Services.Gloss;

public static class ProfileStructureColors
{
    public const string Top = "#d85a30";
    public const string Flank = "#378add";
    public const string Valley = "#1d9e75";
    public const string Edge = "#d4537e";
    public const string Base = "#7ec8e3";
}
