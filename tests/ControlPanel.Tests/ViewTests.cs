/*
 * Each test builds a ShellViewModel over a HubApiClient for the shared hub, a console buffer and a
 * settings store in its own temp folder. Some tests first load page data from the hub. Each test
 * then selects a page, shows MainWindow and flushes the dispatcher. Assertions read the visible
 * TextBlocks or the view model texts, so the expected strings are the English ones applied by
 * CreateShell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.ElementsHub.ControlPanel.Settings;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;
using Jalsavo.ElementsHub.ControlPanel.Views;

namespace ControlPanel.Tests;

/// <summary>
/// The panel's views, rendered headless over view models fed by the shared hub.
/// </summary>
public class ViewTests(HubFixture hub)
{
    private ShellViewModel CreateShell(HubOutputBuffer? output = null)
    {
        // English is applied for every shell, so expected texts match even after the settings test
        // has switched the language.
        Loc.Apply(Application.Current!, "en");
        HubApiClient api = new(() => hub.BaseUrl);
        // A fresh temp folder per shell keeps one test's settings out of the next.
        SettingsStore store = new(Path.Combine(Directory.CreateTempSubdirectory("cp-settings").FullName, "settings.json"));
        return new ShellViewModel(api, new ConsoleViewModel(output ?? new HubOutputBuffer()), new SettingsViewModel(store));
    }

    private static Window Show(ShellViewModel shell, ShellPage page)
    {
        shell.SelectedPage = page;
        MainWindow window = new() { DataContext = shell };
        window.Show();
        // Runs queued UI work so bindings, templates and layout settle before the visual tree is
        // read.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Only effectively visible text counts, and a null Text reads as empty.
    /// </summary>
    private static IEnumerable<string> VisibleTexts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? string.Empty);

    [AvaloniaFact]
    public void Overview_shows_the_running_hub()
    {
        ShellViewModel shell = CreateShell();
        shell.Update(hub.Supervisor.Status, hasLiveOutput: true);

        Window window = Show(shell, ShellPage.Overview);

        Assert.Contains("Elements Hub is running", VisibleTexts(window));
        Assert.Contains(hub.Supervisor.Status.Version, VisibleTexts(window));
    }

    [AvaloniaFact]
    public async Task Devices_page_lists_a_connected_mock_device()
    {
        // A connected mock device gives the hub's device list an entry to show.
        await hub.ConnectMockDeviceAsync();
        ShellViewModel shell = CreateShell();
        shell.Update(hub.Supervisor.Status, hasLiveOutput: true);
        using HubApiClient api = new(() => hub.BaseUrl);
        // The devices view model is fed the hub's list directly from this call.
        shell.Devices.Update(await api.GetDevicesAsync());

        Window window = Show(shell, ShellPage.Devices);

        Assert.Contains("aesthetix-mock", VisibleTexts(window));
        Assert.Contains("Simulated", VisibleTexts(window));
    }

    [AvaloniaFact]
    public async Task Console_page_shows_live_output()
    {
        HubOutputBuffer output = new();
        ShellViewModel shell = CreateShell(output);
        Window window = Show(shell, ShellPage.Console);

        output.Append("[12:00:01 WRN] Disk almost full");
        output.Append("[12:00:02 DBG] hidden by the default filter");
        // The pause and RunJobs let the appended lines reach the console view on the UI thread.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();

        var lines = window.GetVisualDescendants().OfType<SelectableTextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("[12:00:01 WRN] Disk almost full", lines);
        Assert.DoesNotContain("[12:00:02 DBG] hidden by the default filter", lines);
        // The count covers only the one line that passed the filter.
        Assert.Equal("1 lines", shell.Console.CountText);
    }

    [AvaloniaFact]
    public async Task Licences_page_lists_a_licence_source()
    {
        string folder = Directory.CreateTempSubdirectory("licence-view").FullName;
        // Registers the new, empty folder as a licence source, so the page must list it with 0
        // tokens.
        using (HttpClient http = new() { BaseAddress = hub.BaseUrl })
            (await http.PutAsync("v1/licence-sources", new StringContent($"{{\"path\":\"{folder}\"}}", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        ShellViewModel shell = CreateShell();
        using HubApiClient api = new(() => hub.BaseUrl);
        shell.Licences.Update(await api.GetLicenceSourcesAsync());

        Window window = Show(shell, ShellPage.Licences);

        Assert.Contains(folder, window.GetVisualDescendants().OfType<SelectableTextBlock>().Select(t => t.Text));
        Assert.Contains("0 tokens", VisibleTexts(window));
    }

    [AvaloniaFact]
    public async Task Diagnostics_page_runs_the_hub_system_checks()
    {
        ShellViewModel shell = CreateShell();
        shell.Update(hub.Supervisor.Status, hasLiveOutput: true);
        Window window = Show(shell, ShellPage.Diagnostics);

        // The checks run on the hub; RunJobs then lets the window show the results.
        await shell.Diagnostics.RunChecksAsync();
        Dispatcher.UIThread.RunJobs();

        Assert.True(shell.Diagnostics.HasChecks);
        Assert.Contains("Minimum Memory", VisibleTexts(window));
        Assert.StartsWith("Last run", shell.Diagnostics.CheckStatusText);
    }

    [AvaloniaFact]
    public async Task Updates_page_shows_the_update_state()
    {
        ShellViewModel shell = CreateShell();
        shell.Update(hub.Supervisor.Status, hasLiveOutput: true);
        await shell.CheckForUpdatesAsync();

        Window window = Show(shell, ShellPage.Updates);

        Assert.Contains(hub.Supervisor.Status.Version, VisibleTexts(window));
        Assert.Contains("The hub is up to date.", VisibleTexts(window));
    }

    [AvaloniaFact]
    public void Settings_switch_language_and_theme()
    {
        ShellViewModel shell = CreateShell();
        Window window = Show(shell, ShellPage.Settings);

        // Switches to German and the dark theme, which must change both the rendered text and the
        // application's theme variant.
        shell.Settings.SelectedLanguage = Loc.Languages.Single(l => l.Code == "de");
        shell.Settings.IsDarkTheme = true;
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Einstellungen", VisibleTexts(window));
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

        // Resets to the first language and the system theme, because Application.Current is shared
        // by the other view tests.
        shell.Settings.SelectedLanguage = Loc.Languages[0];
        shell.Settings.IsSystemTheme = true;
        Assert.Equal("Settings", Loc.T("Nav.Settings"));
    }
}
