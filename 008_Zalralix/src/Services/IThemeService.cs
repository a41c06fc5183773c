namespace Zalralix.Services;

/// <summary>
/// Holds the theme mode; call Initialize before reading Mode.
/// </summary>
public interface IThemeService
{
    ThemeMode Mode { get; }
    event Action? ModeChanged;
    Task Initialize();
    Task SetMode(ThemeMode mode);
}
