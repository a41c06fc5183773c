/*
 * Calls the hub's HTTP API end to end on the shared hub process, covering discovery, device
 * control, measurements, images, runs, decoding, settings, system endpoints and error answers. All
 * tests share one hub and its list of connected devices, so they connect through Connect, which
 * reuses a device of the class that another test left connected. They also accept a 409 from a
 * scan another test started. Mock serial numbers, keys and error codes are the values the hub is
 * expected to report for its mocks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Hub.Tests;

/// <summary>
/// The hub's jobs, called over HTTP on one shared hub process with the mock devices.
/// </summary>
[Collection("hub")]
public class HubTests(SharedHub shared)
{
    private readonly HubProcess _hub = shared.Hub;

    /// <summary>
    /// Parses the body as JSON without checking the status, so it serves error bodies as well as
    /// successes.
    /// </summary>
    private static async Task<JsonElement> Body(HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Device_classes_list_the_mocks_with_their_capabilities()
    {
        var classes = (await _hub.Json("v1/device-classes")).EnumerateArray().ToList();

        // Single throws unless exactly one class has the identifier, so duplicate or missing mock
        // classes fail the test.
        var glossmeter = classes.Single(c => c.GetProperty("identifier").GetString() == "glossmeter-mock");
        Assert.True(glossmeter.GetProperty("isMock").GetBoolean());
        var blueHaze = classes.Single(c => c.GetProperty("identifier").GetString() == "blue-haze-detector");
        // The blue-haze-detector class, which is not a mock, must list liveImage among its
        // capability strings.
        Assert.Contains("liveImage", blueHaze.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public async Task A_glossmeter_mock_scan_lists_the_mock_among_the_available_devices()
    {
        // A scan of the class that is still running from another test answers 409.
        var started = await _hub.Post("v1/device-scans", new { deviceClass = "glossmeter-mock" });
        // Either outcome leaves exactly one scan of the class; Single below fails if there are
        // none or several.
        Assert.True(started.IsSuccessStatusCode || started.StatusCode == HttpStatusCode.Conflict);
        var scan = (await _hub.Json("v1/device-scans")).EnumerateArray()
            .Single(s => s.GetProperty("scanFilter").GetProperty("deviceClass").GetString() == "glossmeter-mock");
        var scanId = scan.GetProperty("identifier").GetString();

        JsonElement found = default;
        // Polls up to 100 times, 100 ms apart (about 10 seconds), until the mock serial appears;
        // if it never does, found stays default and GetProperty below throws, failing the test.
        for (var attempt = 0; attempt < 100 && found.ValueKind != JsonValueKind.Object; attempt++)
        {
            await Task.Delay(100);
            found = (await _hub.Json("v1/available-devices")).EnumerateArray()
                .FirstOrDefault(d => d.GetProperty("serialNumber").GetString() == "NG-MOCK-001");
        }

        Assert.Equal("glossmeter-mock", found.GetProperty("deviceClass").GetString());
        // The scan's own record must also list the serial among its found devices.
        Assert.Contains("NG-MOCK-001", (await _hub.Json($"v1/device-scans/{scanId}")).GetProperty("foundDevices").EnumerateArray().Select(s => s.GetString()));
    }

    [Fact]
    public async Task A_connected_mock_answers_its_properties_and_disconnects()
    {
        // Connect may return a device another test connected; the delete below removes it, so
        // later Connect calls for this class go through a scan.
        var id = await _hub.Connect("aesthetix-mock");

        Assert.Equal("AEX8000000", (await _hub.Json($"v1/devices/{id}")).GetProperty("serialNumber").GetString());
        // The single-property endpoint answers plain text, so it is read as a string rather than
        // as JSON.
        Assert.Equal("AEX8000000", await _hub.Client.GetStringAsync($"v1/devices/{id}/serialNumber"));
        Assert.Contains(id, (await _hub.Json("v1/devices")).EnumerateArray().Select(d => d.GetProperty("identifier").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.DeleteAsync($"v1/devices/{id}")).StatusCode);
        Assert.DoesNotContain(id, (await _hub.Json("v1/devices")).EnumerateArray().Select(d => d.GetProperty("identifier").GetString()));
    }

    [Fact]
    public async Task Commands_and_calibrations_of_mocks_execute_and_record_their_status()
    {
        var blueHaze = await _hub.Connect("blue-haze-detector-mock");
        var commands = (await _hub.Json($"v1/devices/{blueHaze}/commands")).EnumerateArray().Select(c => c.GetProperty("identifier").GetString());
        Assert.Contains("setExposure", commands);
        // Command parameters are sent as key/value pairs, and the body's success flag reports the
        // outcome.
        var command = await _hub.Post($"v1/devices/{blueHaze}/commands", new { commandKey = "setExposure", parameters = new[] { new { key = "exposureMs", value = 50 } } });
        Assert.True((await Body(command)).GetProperty("success").GetBoolean());

        var spectro = await _hub.Connect("spectrophotometer-mock");
        var calibrations = (await _hub.Json($"v1/devices/{spectro}/calibrations")).EnumerateArray().Select(c => c.GetProperty("identifier").GetString());
        Assert.Contains("white", calibrations);
        var calibration = await _hub.Post($"v1/devices/{spectro}/calibrations", new { calibrationKey = "white" });
        Assert.True((await Body(calibration)).GetProperty("success").GetBoolean());

        // ToDictionary keys the statuses by calibration key and throws on a duplicate key; after
        // calibrating only white, white is calibrationValid while zero stays unknown.
        var status = (await _hub.Json($"v1/devices/{spectro}/calibrations/status")).GetProperty("calibrations").EnumerateArray()
            .ToDictionary(c => c.GetProperty("calibrationKey").GetString()!, c => c.GetProperty("status").GetString());
        Assert.Equal("calibrationValid", status["white"]);
        Assert.Equal("unknown", status["zero"]);
    }

    [Fact]
    public async Task A_configuration_import_is_refused_by_a_device_that_takes_none()
    {
        var id = await _hub.Connect("id-inline-mock");

        // The ID inline mock takes no configuration, so the test expects this PUT to answer 404
        // with error code E121.
        var response = await _hub.Client.PutAsJsonAsync($"v1/devices/{id}/configuration", new { exposure = 1 });

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("E121", (await Body(response)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Profiles_and_a_measurement_trigger_give_a_rae_container_binary_and_json()
    {
        var id = await _hub.Connect("spectrophotometer-mock");
        var profiles = (await _hub.Json($"v1/devices/{id}/measurement-profiles")).EnumerateArray().ToList();
        Assert.NotEmpty(profiles);
        // Every profile of the mock must report itself licensed.
        Assert.All(profiles, p => Assert.True(p.GetProperty("isLicensed").GetBoolean()));
        Assert.Contains("measure", (await _hub.Json($"v1/devices/{id}/measurement-triggers")).EnumerateArray().Select(t => t.GetProperty("identifier").GetString()));

        // Without containerFormat the trigger answers a binary container whose first three bytes
        // read RAE in ASCII.
        var binary = await _hub.Post($"v1/devices/{id}/measurement-triggers", new { measurementKey = "measure" });
        Assert.Equal("application/octet-stream", binary.Content.Headers.ContentType?.MediaType);
        Assert.Equal("RAE", Encoding.ASCII.GetString((await binary.Content.ReadAsByteArrayAsync())[..3]));

        // With raeJson the same trigger answers JSON whose Format names a tuple array and whose
        // Data holds one element.
        var json = await Body(await _hub.Post($"v1/devices/{id}/measurement-triggers", new { measurementKey = "measure", containerFormat = "raeJson" }));
        Assert.Equal("MeasurementComponentMetaTuple[]", json.GetProperty("Format").GetString());
        Assert.Equal(1, json.GetProperty("Data").GetArrayLength());
    }

    [Fact]
    public async Task The_measurement_stream_sends_a_triggered_measurement()
    {
        var id = await _hub.Connect("glossmeter-mock");

        // The trigger is posted only after the stream is open, so the new measurement is pushed on
        // it; reading stops at the first data line, and 0 is sent as Last-Event-ID.
        var events = await _hub.ReadEvents($"v1/devices/{id}/measurements/stream", line => line.StartsWith("data:"),
            async () => (await _hub.Post($"v1/devices/{id}/measurement-triggers", new { measurementKey = "measure" })).EnsureSuccessStatusCode(),
            lastEventId: "0");

        // The pushed event must carry an id line and a JSON payload with a fileBytes field.
        Assert.Contains("id: ", events);
        Assert.Contains("\"fileBytes\":", events);
    }

    [Fact]
    public async Task Images_and_an_image_stream_of_a_mock_and_the_microscope_licence_refusal()
    {
        var id = await _hub.Connect("blue-haze-detector-mock");
        var image = await _hub.Client.GetAsync($"v1/devices/{id}/images/live");
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        // A PNG file starts with one non-ASCII byte followed by the letters PNG, hence the byte
        // range 1 to 3.
        Assert.Equal("PNG", Encoding.ASCII.GetString((await image.Content.ReadAsByteArrayAsync())[1..4]));

        // Starting the live stream must report it active; a snapshot and a delete of the stream
        // must then each answer 200.
        var stream = await Body(await _hub.Post($"v1/devices/{id}/image-streams/live/start", new { }));
        Assert.Equal("active", stream.GetProperty("status").GetString());
        var events = await _hub.ReadEvents($"v1/devices/{id}/image-streams/live/stream", line => line.StartsWith("data:"));
        Assert.Contains("\"mimeType\":\"image/png\"", events);
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.GetAsync($"v1/devices/{id}/image-streams/live/snapshot")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.DeleteAsync($"v1/devices/{id}/image-streams/live")).StatusCode);

        var microscope = await _hub.Connect("microscope-uvc-mock");
        // For the microscope mock the test expects 403 with error code E81 when a live image is
        // requested.
        var refused = await _hub.Client.GetAsync($"v1/devices/{microscope}/images/live");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("E81", (await Body(refused)).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task A_measurement_run_gives_its_events_and_deliveries()
    {
        var id = await _hub.Connect("colorflex-l2-mock");
        // A count of 2 with 10 ms between readings should give exactly two reading events before
        // the end event.
        var started = await _hub.Post($"v1/devices/{id}/measurement-runs", new { measurementKey = "measure", count = 2, intervalMs = 10 });
        Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
        var run = (await Body(started)).GetProperty("identifier").GetString();

        // Reading stops at the end event line; the reading events are counted in the text gathered
        // up to that point.
        var events = await _hub.ReadEvents($"v1/devices/{id}/measurement-runs/{run}/events", line => line == "event: end");
        Assert.Equal(2, events.Split('\n').Count(line => line == "event: reading"));
        Assert.Equal("completed", (await _hub.Json($"v1/devices/{id}/measurement-runs/{run}")).GetProperty("state").GetString());

        // Deliveries are listed by sequence number, here 1 and 2; after deleting delivery 1 only 2
        // remains.
        Assert.Equal([1L, 2L], (await _hub.Json($"v1/devices/{id}/measurement-runs/{run}/deliveries")).EnumerateArray().Select(s => s.GetInt64()));
        var delivery = await _hub.Client.GetByteArrayAsync($"v1/devices/{id}/measurement-runs/{run}/deliveries/1");
        Assert.Equal("RAE", Encoding.ASCII.GetString(delivery[..3]));
        Assert.Equal(HttpStatusCode.OK, (await _hub.Client.DeleteAsync($"v1/devices/{id}/measurement-runs/{run}/deliveries/1")).StatusCode);
        Assert.Equal([2L], (await _hub.Json($"v1/devices/{id}/measurement-runs/{run}/deliveries")).EnumerateArray().Select(s => s.GetInt64()));
    }

    [Fact]
    public async Task A_rae_file_decodes_to_its_measurements()
    {
        var id = await _hub.Connect("glossmeter-mock");
        var triggered = await _hub.Post($"v1/devices/{id}/measurement-triggers", new { measurementKey = "measure" });
        Assert.True(triggered.IsSuccessStatusCode, await triggered.Content.ReadAsStringAsync());
        var rae = await triggered.Content.ReadAsByteArrayAsync();

        // The RAE bytes are uploaded as a multipart field named file with a file name, which the
        // decoded answer must echo.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(rae), "file", "measurement.rae" } };
        var decoded = await Body(await _hub.Client.PostAsync("v1/measurements/decode", form));

        Assert.Equal("measurement.rae", decoded.GetProperty("fileName").GetString());
        var measurement = decoded.GetProperty("measurements").EnumerateArray().Single();
        // The single decoded measurement must include a component named GLOSS60.
        Assert.Contains("GLOSS60", measurement.GetProperty("component").GetProperty("components").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Licence_sources_are_added_listed_and_removed()
    {
        // A new empty folder exists, so the add must report exists as true; finally deletes the
        // folder even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory("hub-licences-").FullName;
        try
        {
            var added = await Body(await _hub.Client.PutAsJsonAsync("v1/licence-sources", new { path = folder }));
            Assert.True(added.GetProperty("exists").GetBoolean());
            Assert.Contains(folder, (await _hub.Json("v1/licence-sources")).EnumerateArray().Select(s => s.GetProperty("path").GetString()));

            // The delete takes its path in a JSON body, so the request is built by hand, since
            // DeleteAsync sends no body.
            var remove = new HttpRequestMessage(HttpMethod.Delete, "v1/licence-sources") { Content = JsonContent.Create(new { path = folder }) };
            Assert.Equal(HttpStatusCode.NoContent, (await _hub.Client.SendAsync(remove)).StatusCode);
            Assert.DoesNotContain(folder, (await _hub.Json("v1/licence-sources")).EnumerateArray().Select(s => s.GetProperty("path").GetString()));
        }
        finally
        {
            Directory.Delete(folder);
        }
    }

    [Fact]
    public async Task System_version_checks_and_logs_answer()
    {
        Assert.Equal("rc", (await _hub.Json("v1/system/version")).GetProperty("environment").GetString());

        // Keys keep the order in which the runs were listed, since nothing is removed from the
        // dictionary; the test expects exactly these three checks, with the USB controller check
        // reporting failed.
        var checks = (await _hub.Json("v1/system/checks")).GetProperty("runs").EnumerateArray()
            .ToDictionary(r => r.GetProperty("name").GetString()!, r => r.GetProperty("status").GetString());
        Assert.Equal("failed", checks["USB Controller Version 3"]);
        Assert.Equal(["USB Controller Version 3", "Minimum Memory", "Free Memory"], checks.Keys);

        // The logs endpoint answers plain text, which must contain the initialization message.
        Assert.Contains("Initialization completed", await _hub.Client.GetStringAsync("v1/logs"));
    }

    [Fact]
    public async Task App_update_info_says_the_hub_is_not_installed()
    {
        // A hub started by the tests is expected to report that it is not installed and that no
        // update is available.
        var info = await _hub.Json("v1/app-updates/info");

        Assert.False(info.GetProperty("installed").GetBoolean());
        Assert.False(info.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task Swagger_and_the_app_page_are_served()
    {
        // The Swagger document must list the device-classes path, and the app page must contain
        // the hub's title.
        var swagger = await _hub.Json("swagger/v1/swagger.json");
        Assert.True(swagger.GetProperty("paths").TryGetProperty("/v1/device-classes", out _));
        Assert.Contains("Elements Hub", await _hub.Client.GetStringAsync("app"));
    }

    [Fact]
    public async Task Unknown_device_unknown_class_and_bad_body_are_refused()
    {
        // Each refusal carries its own code: E5 for an unknown device and E12 for an unknown
        // class; the malformed JSON body is checked only for 400.
        var unknownDevice = await _hub.Client.GetAsync("v1/devices/no-such-device");
        Assert.Equal(HttpStatusCode.NotFound, unknownDevice.StatusCode);
        Assert.Equal("E5", (await Body(unknownDevice)).GetProperty("errorCode").GetString());

        var unknownClass = await _hub.Post("v1/device-scans", new { deviceClass = "no-such-class" });
        Assert.Equal(HttpStatusCode.NotFound, unknownClass.StatusCode);
        Assert.Equal("E12", (await Body(unknownClass)).GetProperty("errorCode").GetString());

        var badBody = await _hub.Client.PostAsync("v1/devices", new StringContent("{bad", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, badBody.StatusCode);
    }
}
