/*
 * Holds a named constant for the percent format string.
 */
namespace Schema;

public static class MetricFormats
{
    public const string Percent = "percent";
}
