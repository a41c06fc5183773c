/*
 * Exposes the SDK version as two integer constants and their "Major.Minor" string, here "1.3".
 */
namespace Zalralix.Analysis;

public static class AnalysisSdkVersion
{
    public const int Major = 1;

    public const int Minor = 3;

    public static string Current => $"{Major}.{Minor}";
}
