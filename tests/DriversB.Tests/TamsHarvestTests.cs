/*
 * Runs the instrument harvest service against an in-memory HTTP handler that stands in for the
 * instrument, and checks three cases: streamed delivery, disk output that skips a measurement it
 * already holds, and failure when the serial does not match. Each test calls ServiceFor first. It
 * installs a client factory built on that handler and returns a service rooted in a harvest folder
 * under the per-test temporary folder. The handler serves a manifest of one measurement with one
 * file, whose size and CRC-32 are computed from OtfData, so the manifest and the served bytes
 * agree.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest;

namespace DriversB.Tests;

public sealed class TamsHarvestTests : IDisposable
{
    /// <summary>
    /// The serial the requests ask for; the handler reports whatever serial ServiceFor was given,
    /// so passing a different value there makes the two disagree.
    /// </summary>
    private const string Serial = "RTS1234";
    /// <summary>The instrument's address the harvest reads; the handler below answers in its place.</summary>
    private const string Address = "127.0.0.1";
    /// <summary>
    /// This identifier appears in the manifest, in both bundle paths and in the streaming request,
    /// so all of them must stay equal for the handler to answer.
    /// </summary>
    private const string MeasId = "RTS1234_20260101120000SCAN";
    /// <summary>
    /// The only file of the measurement: 16 ASCII bytes including the trailing newline, which is
    /// the value BytesDownloaded is expected to reach.
    /// </summary>
    private static readonly byte[] OtfData = Encoding.ASCII.GetBytes("OTF 1.0 0.8 0.6\n");

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, deleted with its
    /// contents in Dispose, and disk harvests never see another test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("tams-harvest").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The instrument's HTTP file service: device, manifest, bundle and one file.</summary>
    private sealed class Instrument(string serial) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routing uses only the path with slashes trimmed at both ends, so
            // /bundle/RTS1234_20260101120000SCAN/OTF_data.txt becomes
            // bundle/RTS1234_20260101120000SCAN/OTF_data.txt; host and method are ignored.
            var path = request.RequestUri!.AbsolutePath.Trim('/');
            HttpContent? content = path switch
            {
                "device" => Json(new { serial, firmware = "2.1.0", interfaces = Array.Empty<object>() }),
                "manifest" => Json(new
                {
                    serial,
                    measurements = new[]
                    {
                        new
                        {
                            // The file entry's size and CRC-32 hex are computed from OtfData, so
                            // they describe exactly the bytes that the bundle file path returns.
                            meas_id = MeasId, batch = 3, count = 1, algo = "CC_TAMS_STD",
                            files = new[] { new { name = "OTF_data.txt", size = (long)OtfData.Length, crc32 = Crc32.ToHex(Crc32.Append(0, OtfData)) } }
                        }
                    }
                }),
                "bundle/" + MeasId => Json(new { measurement = new { meas_id = MeasId } }),
                "bundle/" + MeasId + "/OTF_data.txt" => new ByteArrayContent(OtfData),
                _ => null
            };
            // Any path not matched above gets 404 with no content.
            return Task.FromResult(content is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }

        private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
    }

    private ITamsHarvestService ServiceFor(string instrumentSerial)
    {
        // The HttpClient is built on Instrument, so every request the harvest makes is answered in
        // memory, with instrumentSerial as the reported serial.
        TamsHarvestRuntime.UseClientFactoryForTests(new TamsInstrumentClientFactory(new HttpClient(new Instrument(instrumentSerial))));
        // Results go under a harvest subfolder of the test folder; the disk test's expected file
        // path is built from the same root.
        return TamsHarvestRuntime.ServiceFor(Path.Combine(_folder, "harvest"));
    }

    [Fact]
    public async Task StreamingHarvestDeliversTheBatchAsRae()
    {
        var service = ServiceFor(Serial);

        // MeasIds limits the harvest to the one measurement; with Stream output the results are
        // read back here through events and GetDelivery.
        var job = service.StartHarvest(new HarvestRequest
        {
            Address = Address, Serial = Serial, Level = HarvestLevel.Rows, Output = HarvestOutput.Stream, MeasIds = [MeasId]
        });

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var types = new List<string>();
        // The loop ends when the event sequence completes; the 30 second token bounds the whole
        // wait.
        await foreach (var harvestEvent in service.ReadEvents(job.Identifier, 0, timeout.Token))
        {
            types.Add(harvestEvent.Type);
            // On a ready event the RAE bytes are fetched and imported. They must hold exactly one
            // measurement whose source identifier matches the event's, and confirming the delivery
            // must return true.
            if (harvestEvent.Data is HarvestReadyEvent ready)
            {
                var delivery = service.GetDelivery(job.Identifier, ready.MeasId)!;
                var imported = await new RaeFileImporter().ImportMeasurementsFromByteArray(delivery.Rae);
                Assert.Equal(ready.SourceIdentifier, Assert.Single(imported.Measurements).Component.SourceIdentifier);
                Assert.True(service.ConfirmDelivery(job.Identifier, ready.MeasId));
            }
        }

        // The test expects exactly these three event types in this order; an extra or missing
        // event fails it.
        Assert.Equal(["measurement", "progress", "end"], types);
        var finished = service.GetJob(job.Identifier)!;
        Assert.Equal(HarvestJobStatus.Completed, finished.Status);
        Assert.Equal(1, finished.MeasurementsFetched);
        Assert.Equal(OtfData.Length, finished.BytesDownloaded);
    }

    [Fact]
    public async Task DiskHarvestWritesOneRaeAndSkipsItNextTime()
    {
        var service = ServiceFor(Serial);
        var request = new HarvestRequest { Address = Address, Serial = Serial, Level = HarvestLevel.Rows, Output = HarvestOutput.Disk };

        var first = await Finished(service, service.StartHarvest(request).Identifier);
        var rae = Assert.Single(first.RaeFiles);
        Assert.Equal(Path.Combine(_folder, "harvest", Serial, MeasId + ".rae"), rae);
        Assert.Single((await new RaeFileImporter().ImportMeasurementsFromByteArray(await File.ReadAllBytesAsync(rae))).Measurements);

        // The same request run again finds the measurement already held: no RAE file is written,
        // yet Progress still reaches 1.
        var second = await Finished(service, service.StartHarvest(request).Identifier);
        Assert.Equal(1, second.MeasurementsAlreadyHeld);
        Assert.Empty(second.RaeFiles);
        Assert.Equal(1, second.Progress);
    }

    /// <summary>
    /// Polls every 20 ms while the job reports Running and fails after 30 seconds, then requires
    /// Completed; an unknown job (null) also ends the loop and then fails on the null-forgiving
    /// access.
    /// </summary>
    private static async Task<HarvestJobSnapshot> Finished(ITamsHarvestService service, string jobId)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (service.GetJob(jobId) is { Status: HarvestJobStatus.Running })
        {
            Assert.True(DateTime.UtcNow < deadline, "The harvest did not finish.");
            await Task.Delay(20);
        }

        var job = service.GetJob(jobId)!;
        Assert.Equal(HarvestJobStatus.Completed, job.Status);
        return job;
    }

    [Fact]
    public async Task HarvestOfAnotherInstrumentFailsOnTheSerial()
    {
        // The handler reports RTS9999 while the request asks for Serial, so the job must end
        // Failed with SerialMismatch as its error code.
        var service = ServiceFor("RTS9999");

        var job = service.StartHarvest(new HarvestRequest { Address = Address, Serial = Serial, Output = HarvestOutput.Stream });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The events are drained only to wait until the job finishes; their content is not
        // checked.
        await foreach (var _ in service.ReadEvents(job.Identifier, 0, timeout.Token))
        {
        }

        var finished = service.GetJob(job.Identifier)!;
        Assert.Equal(HarvestJobStatus.Failed, finished.Status);
        Assert.Equal(nameof(TamsErrorKind.SerialMismatch), finished.ErrorCode);
    }
}
