/*
 * Three theme modes; System is the zero default.
 */
namespace Zalralix.Services;

public enum ThemeMode
{
    System,
    Light,
    Dark
}
