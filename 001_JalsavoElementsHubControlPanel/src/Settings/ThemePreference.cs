/*
 * Theme choice for the panel; explicit values make System the zero default.
 */
namespace Jalsavo.ElementsHub.ControlPanel.Settings;

public enum ThemePreference { System = 0, Light = 1, Dark = 2 }
