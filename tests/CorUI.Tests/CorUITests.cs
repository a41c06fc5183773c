/*
 * Tests the CorUI window, dialog and alert layer with bUnit. Window tests hand CorWindow a
 * recording IWindowService and check the WindowConfiguration it receives. Dialog and alert tests
 * render a WindowHost around NotesWindow and open a dialog or alert in code. They then click and
 * type through the rendered markup and await the returned task.
 */
using Bunit;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// CorWindow and CorDialog hold their services in statics, so these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CorUI.Tests;

/// <summary>
/// A bare window type whose Note parameter should travel in the configuration's Parameters.
/// </summary>
public class NotesWindow : CorWindow
{
    [Parameter] public string? Note { get; set; }
}

public class NoteDialog : CorDialog
{
    /// <summary>
    /// Renders one button that closes the dialog through its Dialog handle, giving the test a click
    /// target.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "note-done");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => Dialog!.Close()));
        builder.CloseElement();
    }
}

public class CorUITests : BunitContext
{
    /// <summary>
    /// Records each OpenWindow call with its main-window flag instead of opening anything.
    /// </summary>
    private sealed class RecordingWindowService : IWindowService
    {
        public List<(WindowConfiguration Config, bool AsMain)> Opened { get; } = [];
        public Task OpenWindow(WindowConfiguration config, bool asMainWindow = false)
        {
            Opened.Add((config, asMainWindow));
            return Task.CompletedTask;
        }
        public Task CloseWindow(string windowId) => Task.CompletedTask;
    }

    public CorUITests()
    {
        // Loose mode answers unplanned JavaScript calls with default values, so components that
        // call into JS still render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddCorUIWeb();
    }

    // The window shell as a host renders it: WindowHost binds the window and carries the DialogPresenter.
    private IRenderedComponent<WindowHost> RenderWindow() =>
        Render<WindowHost>(p => p.Add(h => h.Config, new WindowConfiguration { ComponentType = typeof(NotesWindow) }));

    [Fact]
    public async Task Open_hands_the_window_configuration_to_the_window_service()
    {
        var service = new RecordingWindowService();
        // Initialize stores the service in a static, which is why the assembly runs its tests one
        // at a time.
        CorWindow.Initialize(service);

        var handle = await new NotesWindow { Note = "hello", Title = "Notes", Width = 640 }.Open(asMainWindow: true);

        var (config, asMain) = Assert.Single(service.Opened);
        Assert.True(asMain);
        // The handle returned by Open is the same one carried in the configuration, under the same
        // id.
        Assert.Equal(handle.Id, config.Id);
        Assert.Same(handle, config.Handle);
        Assert.Equal(typeof(NotesWindow), config.ComponentType);
        Assert.Equal("hello", config.Parameters!["Note"]);
        Assert.Equal(("Notes", 640), (config.Title, config.Width));
    }

    [Fact]
    public async Task Routed_open_sends_the_path_and_no_component()
    {
        var service = new RecordingWindowService();
        CorWindow.Initialize(service);

        // With a ContentPath the window opens by route, so neither a component type nor parameters
        // are sent.
        await new NotesWindow { ContentPath = "/notes" }.Open();

        var config = service.Opened.Single().Config;
        Assert.Equal("/notes", config.ContentPath);
        Assert.Null(config.ComponentType);
        Assert.Null(config.Parameters);
    }

    [Fact]
    public async Task Dialog_is_presented_in_the_window_and_reports_its_close()
    {
        var window = RenderWindow();

        // The dialog opens in code and is shown by the WindowHost rendered above; Closed completes
        // once the button closes it.
        var handle = await CorDialog.Open<NoteDialog>(dialog => dialog.Title = "Note");

        window.WaitForElement(".note-done").Click();
        await handle.Closed.WaitAsync(TimeSpan.FromSeconds(5));
        window.WaitForAssertion(() => Assert.Empty(window.FindAll(".note-done")));
    }

    [Fact]
    public async Task Input_alert_returns_the_typed_text()
    {
        var window = RenderWindow();
        var alerts = Services.GetRequiredService<IAlertService>();

        var answer = alerts.ShowInput("Rename", "New name", new AlertInputOptions { DefaultValue = "a" });
        // Typing replaces the default value, and the primary footer button submits it.
        window.WaitForElement(".cor-alert input").Input("sample 7");
        window.Find(".cor-alert-footer button.primary").Click();

        Assert.Equal("sample 7", await answer.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Confirm_alert_answers_false_on_cancel_and_true_on_confirm()
    {
        var window = RenderWindow();
        var alerts = Services.GetRequiredService<IAlertService>();

        var cancelled = alerts.ShowConfirm("Delete", "Delete it?");
        // The non-primary footer button cancels, which answers false.
        window.WaitForElement(".cor-alert-footer button:not(.primary)").Click();
        Assert.False(await cancelled.WaitAsync(TimeSpan.FromSeconds(5)));

        var confirmed = alerts.ShowConfirm("Delete", "Delete it?");
        window.WaitForElement(".cor-alert-footer button.primary").Click();
        Assert.True(await confirmed.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
