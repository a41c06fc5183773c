/*
 * Enum with two values, Compact and Expanded, selecting a traffic-light style.
 */
namespace CorUI
{
    public enum MacTrafficLightStyle
    {
        Compact,
        Expanded,
    }
}
