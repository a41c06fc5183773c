/*
 * Tests the panel's HubSupervisor and API clients against the shared hub that HubFixture injects.
 * They check the status of a hub the supervisor owns and that another supervisor attaches to it
 * instead of starting one. They check that a hub unable to bind its port ends a start in Error,
 * that hub console output is captured, and that both clients reach the hub. Stop tests start hubs
 * of their own in a non-parallel collection.
 */
using System.Reflection;
using Jalsavo.ElementsHub.Client.Api;
using Jalsavo.ElementsHub.ControlPanel;
using Jalsavo.ElementsHub.ControlPanel.Hub;

namespace ControlPanel.Tests;

/// <summary>
/// The supervisor and the API clients against a real hub process.
/// </summary>
public class HubTests(HubFixture hub)
{
    [Fact]
    public void Supervisor_starts_the_hub_as_its_own()
    {
        HubStatus status = hub.Supervisor.Status;

        Assert.Equal(HubState.Running, status.State);
        // IsOwned and CanStop hold because this supervisor launched the process itself.
        Assert.True(status.IsOwned);
        Assert.True(status.CanStop);
        Assert.NotNull(status.Version);
        Assert.True(hub.Supervisor.HasLiveOutput);
    }

    [Fact]
    public async Task A_second_supervisor_finds_the_running_hub()
    {
        // The executable path does not exist, so the test can only pass if the supervisor finds
        // the running hub through the shared runtime directory.
        await using HubSupervisor other = new(ControlPanelOptions.Parse(["--hub", "/nonexistent/ElementsHub"]), HubFixture.RuntimeDirectory);

        await other.InitializeAsync();

        Assert.Equal(HubState.Running, other.Status.State);
        // The same process id shows it attached to the shared hub rather than starting a second
        // one.
        Assert.Equal(hub.Supervisor.Status.ProcessId, other.Status.ProcessId);
    }

    [Fact]
    public async Task A_hub_that_exits_before_it_answers_ends_the_start_in_error()
    {
        // The shared hub holds the port, so this one fails to bind it and exits.
        await using HubSupervisor other = new(ControlPanelOptions.Parse(["--hub", HubFixture.HubExecutable, "--hub-port", hub.BaseUrl.Port.ToString()]), HubFixture.RuntimeDirectory);

        // StartAsync returns without throwing; the failure shows only in the status.
        await other.StartAsync();

        Assert.Equal(HubState.Error, other.Status.State);
    }

    [Fact]
    public async Task Console_output_of_the_hub_reaches_the_buffer()
    {
        using HubApiClient api = new(() => hub.BaseUrl);
        await api.GetDevicesAsync(TestContext.Current.CancellationToken);

        // The request above makes the hub log an info line naming the route, which must reach the
        // supervisor's buffer.
        Assert.Contains(hub.Supervisor.Output.Snapshot(), line => line.Contains(" INF] ") && line.Contains("v1/devices"));
    }

    [Fact]
    public async Task Without_a_running_hub_the_client_answers_null()
    {
        using HubApiClient api = new(() => null);

        // With no base URL the client answers null instead of throwing.
        Assert.Null(await api.GetDevicesAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Generated_client_library_calls_the_hub()
    {
        // The generated APIs take the base path as a string, passed here without its trailing
        // slash.
        string root = hub.BaseUrl.ToString().TrimEnd('/');

        using AppUpdatesApi updates = new(root);
        var info = await updates.GetUpdateInfoAsync(TestContext.Current.CancellationToken);
        var checkedInfo = await updates.ApplyUpdateAsync(Jalsavo.ElementsHub.Client.Model.AppUpdateActions.Check, TestContext.Current.CancellationToken);
        using LicencesApi licences = new(root);
        var sources = await licences.GetSourcesAsync(TestContext.Current.CancellationToken);

        Assert.Equal(hub.Supervisor.Status.Version, info.CurrentVersion);
        Assert.Equal(info.CurrentVersion, checkedInfo.CurrentVersion);
        Assert.NotNull(sources);
        // The hub refuses a Download request with status 400, which the generated client raises as
        // ApiException.
        var error = await Assert.ThrowsAsync<Jalsavo.ElementsHub.Client.Client.ApiException>(() =>
            updates.ApplyUpdateAsync(Jalsavo.ElementsHub.Client.Model.AppUpdateActions.Download, TestContext.Current.CancellationToken));
        Assert.Equal(400, error.ErrorCode);
    }
}

/// <summary>
/// Stopping runs on a hub of its own, so the shared one stays up for the other tests; it starts
/// after the parallel tests, not beside the shared hub's start-up.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public class StopCollection;

/// <summary>
/// No fixture is injected here; each test starts and stops a hub of its own.
/// </summary>
[Collection(typeof(StopCollection))]
public class HubStopTests
{
    [Fact]
    public async Task Stopping_asks_the_hub_to_exit()
    {
        await using HubSupervisor supervisor = await HubFixture.StartHubAsync();
        int processId = supervisor.Status.ProcessId!.Value;

        await supervisor.StopAsync();

        Assert.Equal(HubState.Stopped, supervisor.Status.State);
        // GetProcessById throws ArgumentException when no process has that id, so this proves the
        // hub process is gone.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(processId));
        Assert.Contains(supervisor.Output.Snapshot(), line => line == "[Control Panel] Hub stopped.");
    }

    [Fact]
    public async Task On_a_new_users_machine_the_panel_finds_and_stops_the_hub_it_starts()
    {
        // A new user's home has no .local/share yet.
        string home = Directory.CreateTempSubdirectory("cp-new-user-").FullName, originalHome = Environment.GetEnvironmentVariable("HOME")!;
        // With HOME at an empty folder and XDG_DATA_HOME unset, .NET resolves LocalApplicationData
        // to HOME/.local/share, which does not exist yet.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // The finally block restores both variables and removes the temp home, since the
        // environment is process-wide and later tests rely on DataHome.
        try
        {
            await using HubSupervisor supervisor = await HubFixture.StartHubAsync();
            await supervisor.StopAsync();

            Assert.Equal(HubState.Stopped, supervisor.Status.State);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", originalHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", HubFixture.DataHome);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Stop_ends_on_stopped_when_the_exit_event_comes_after_it()
    {
        await using HubSupervisor supervisor = await HubFixture.StartHubAsync();
        // Continuations run asynchronously, so completing this from the output handler does not
        // run the test's await inline on that thread.
        TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        supervisor.Output.LineAdded += line => { if (line.StartsWith("[Control Panel] Hub exited")) exited.TrySetResult(); };
        // The child's Exited event runs under the lock of its Process: holding that lock over the
        // stop makes the event come after it, as in one of four stops in the panel.
        object child = typeof(HubSupervisor).GetField("_child", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(supervisor)!;

        // Task.Run keeps the blocking Wait off the test's thread, and StopAsync finishes while the
        // lock is still held.
        await Task.Run(() => { lock (child) supervisor.StopAsync().Wait(); }, TestContext.Current.CancellationToken);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        lock (child) { } // the event has run to its end

        // The late exit event must not move the state away from Stopped.
        Assert.Equal(HubState.Stopped, supervisor.Status.State);
    }
}
