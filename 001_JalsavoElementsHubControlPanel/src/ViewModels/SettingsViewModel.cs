using System.Reflection;
using Avalonia;
using Avalonia.Styling;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.ElementsHub.ControlPanel.Settings;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// View model for the settings screen.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly SettingsStore _store;
    private ControlPanelSettings _settings;

    /// <summary>
    /// Initializes a new instance of <see cref="SettingsViewModel"/>.
    /// </summary>
    /// <param name="store">The settings store.</param>
    public SettingsViewModel(SettingsStore store)
    {
        _store = store;
        _settings = store.Load();
        Loc.LanguageChanged += RaiseAll;
    }

    /// <summary>
    /// Gets the Control Panel version.
    /// </summary>
    public static string ControlPanelVersion =>
        (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    /// <summary>
    /// Applies persisted language and theme preferences.
    /// </summary>
    /// <param name="application">The running application.</param>
    public void ApplyStored(Application application)
    {
        Loc.Apply(application, _settings.Language);
        ApplyTheme(application, _settings.Theme);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the system theme is selected.
    /// </summary>
    public bool IsSystemTheme
    {
        get => _settings.Theme == ThemePreference.System;
        set
        {
            // Radio-style setters ignore false, since the button being unchecked is a side effect
            // of another one being checked.
            if (value)
                SetTheme(ThemePreference.System);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the light theme is selected.
    /// </summary>
    public bool IsLightTheme
    {
        get => _settings.Theme == ThemePreference.Light;
        set
        {
            if (value)
                SetTheme(ThemePreference.Light);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the dark theme is selected.
    /// </summary>
    public bool IsDarkTheme
    {
        get => _settings.Theme == ThemePreference.Dark;
        set
        {
            if (value)
                SetTheme(ThemePreference.Dark);
        }
    }

    /// <summary>
    /// Gets the supported languages.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages => Loc.Languages;

    /// <summary>
    /// Gets or sets a value indicating whether the control panel starts when the operating system starts.
    /// </summary>
    public bool StartWithWindows
    {
        get => OperatingSystem.IsWindows() && Autostart.IsEnabled;
        set
        {
            // Off Windows the option reads as off and writes are ignored; writing the current
            // state does nothing.
            if (!OperatingSystem.IsWindows() || value == Autostart.IsEnabled)
                return;

            try
            {
                if (value)
                    Autostart.Enable();
                else
                    Autostart.Disable();
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                RLog.Warning(exception, "Could not change the autostart entry.");
            }

            // Raised even when the change failed, so the checkbox reverts to the actual autostart
            // state.
            Raise(nameof(StartWithWindows));
        }
    }

    /// <summary>
    /// Gets or sets the selected language.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        // An unknown or missing stored code falls back to the first supported language.
        get => Loc.Languages.FirstOrDefault(l => l.Code == _settings.Language) ?? Loc.Languages[0];
        set
        {
            if (value is null || value.Code == _settings.Language)
                return;

            RLog.Info("Language changed to {language}.", value.Code);
            // Settings are saved before applying, and Save updates the in-memory copy even if
            // writing to disk fails.
            Save(_settings with { Language = value.Code });

            if (Application.Current is { } application)
                Loc.Apply(application, value.Code);
        }
    }

    private void SetTheme(ThemePreference theme)
    {
        if (theme == _settings.Theme)
            return;

        RLog.Info("Theme changed to {theme}.", theme);
        Save(_settings with { Theme = theme });

        if (Application.Current is { } application)
            ApplyTheme(application, theme);

        Raise(nameof(IsSystemTheme));
        Raise(nameof(IsLightTheme));
        Raise(nameof(IsDarkTheme));
    }

    private static void ApplyTheme(Application application, ThemePreference theme) =>
        application.RequestedThemeVariant = theme switch
        {
            ThemePreference.Light => ThemeVariant.Light,
            ThemePreference.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

    private void Save(ControlPanelSettings settings)
    {
        // Assigned before writing so the UI reflects the choice even when persistence fails; the
        // failure is only logged.
        _settings = settings;
        try
        {
            _store.Save(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RLog.Warning(exception, "Could not save the Control Panel settings.");
        }
    }
}
