/*
 * A schema is a name, a version string and its metric definitions.
 */
namespace Schema;

public record Schema(
    string Name,
    string Version,
    Metric[] Metrics)
{
}
