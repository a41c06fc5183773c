/*
 * Code-behind for the settings page: the constructor builds the page from its markup, and an async
 * void click handler hands opening the user manual to App.OpenManualAsync.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FluentIcons.Common;
using Jalsavo.ElementsHub.ControlPanel.Helpers;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>Settings: appearance, language, autostart, about.</summary>
public partial class SettingsPage : PageBase
{
    public SettingsPage()
    {
        // Builds the controls declared in the page's markup, which connects handlers such as
        // OnOpenManual; nothing in the page exists before this call.
        InitializeComponent();
    }

    /// <summary>Opens the user manual.</summary>
    [SuppressMessage("Maintainability", "MA0051", Justification = "Event handler; cannot be split.")]
    private async void OnOpenManual(object? sender, RoutedEventArgs e)
        => await App.OpenManualAsync();
}
