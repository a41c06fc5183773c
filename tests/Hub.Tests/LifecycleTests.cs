/*
 * Tests that need hubs of their own: an exit request stops the process, a hub started from its
 * build output serves the app page, and a measurement run survives a restart on the same data
 * folder. Each test deletes its hub's data folder only after that hub's process has ended.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Hub.Tests;

/// <summary>
/// Jobs that start or stop the hub, each on hubs of its own.
/// </summary>
public class LifecycleTests
{
    [Fact]
    public async Task Lifecycle_exit_stops_the_process()
    {
        using var hub = new HubProcess();

        var response = await hub.Client.PostAsync("v1/lifecycle/exit", null);

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        // If the process does not exit within 20 seconds, the captured output becomes the failure
        // message.
        Assert.True(hub.WaitForExit(TimeSpan.FromSeconds(20)), hub.Output);
        Directory.Delete(hub.DataDirectory, recursive: true);
    }

    [Fact]
    public async Task Started_from_its_build_output_the_hub_serves_the_app()
    {
        using var hub = new HubProcess(fromBuildOutput: true);

        var response = await hub.Client.GetAsync("app");
        // Disposed before the folder is deleted so the process no longer holds it; the later
        // Dispose from using does nothing because of the guard.
        hub.Dispose();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Directory.Delete(hub.DataDirectory, recursive: true);
    }

    [Fact]
    public async Task A_measurement_run_resumes_after_a_restart()
    {
        string run, device, data;
        using (var first = new HubProcess())
        {
            data = first.DataDirectory;
            device = await first.Connect("glossmeter-mock");
            // A very large count at 50 ms intervals keeps the run going past the exit; waiting for
            // the first reading confirms the run has actually started.
            var started = await first.Post($"v1/devices/{device}/measurement-runs", new { measurementKey = "measure", count = 100000, intervalMs = 50 });
            run = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("identifier").GetString()!;
            await first.ReadEvents($"v1/devices/{device}/measurement-runs/{run}/events", line => line == "event: reading");
            (await first.Client.PostAsync("v1/lifecycle/exit", null)).EnsureSuccessStatusCode();
            Assert.True(first.WaitForExit(TimeSpan.FromSeconds(20)), first.Output);
        }

        // The second hub starts on the first hub's data folder, which is where the run is picked
        // up again.
        var second = new HubProcess(data);
        try
        {
            // The run finds its device again by scanning for it, and goes on measuring.
            var events = await second.ReadEvents($"v1/devices/{device}/measurement-runs/{run}/events", line => line == "event: resumed");
            Assert.Contains("event: interrupted", events);
            var status = await second.Json($"v1/devices/{device}/measurement-runs/{run}");
            Assert.Equal("running", status.GetProperty("state").GetString());
            // The run reconnects under a new device identifier while its URL still uses the old
            // one.
            Assert.NotEqual(device, status.GetProperty("connectedDeviceIdentifier").GetString());

            (await second.Client.DeleteAsync($"v1/devices/{device}/measurement-runs/{run}")).EnsureSuccessStatusCode();
        }
        finally
        {
            second.Dispose();
            Directory.Delete(data, recursive: true);
        }
    }
}
