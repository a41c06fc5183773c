/*
 * Tests that drive Zalralix services through the Host fixture, which builds the program's service
 * graph over a temporary data root shared by the run and opens its vault before each test begins.
 * Each class covers one area: intents and their licence and consent gates, AI chat against a local
 * fake chat endpoint, ImageLab pipelines and step packages, job export and job rules, porters,
 * synthetic data and gloss height maps. Most tests create their own Host in a using statement, so
 * its per-test folder is deleted when the test ends. Some tests call static helpers or build a
 * small service provider of their own and need no Host at all.
 */
using System.Net;
using System.Text;
using CorUI.Services.Alert;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Zalralix.ImageLab;
using Zalralix.Porters;
using Zalralix.Services;
using Zalralix.Services.Ai;
using Zalralix.Services.Ai.Chat;
using Zalralix.Services.Gloss;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Jobs;
using Zalralix.Services.Jobs;
using Zalralix.Services.Porters;
using Zalralix.Services.SyntheticData;

namespace Zalralix.Tests;

public sealed class IntentTests
{
    [Fact]
    public async Task An_intent_runs_through_the_dispatcher_past_the_licence_gate()
    {
        // The default Host answers the Zalralix licence as unlocked, so the licence gate lets the
        // intent through to its handler.
        using var host = new Host();
        var runner = host.Get<IIntentRunner>();

        var result = await runner.RunAsync(new ListJobTemplates(), IntentStart.User("app"));

        Assert.Equal(IntentOutcome.Completed, result.Outcome);
        // The result names the intent as list_job_templates, not by its type name
        // ListJobTemplates.
        Assert.Equal("list_job_templates", result.Name);
        Assert.True(result.Output!.ContainsKey("templates"));
    }

    [Fact]
    public async Task Without_a_licence_an_intent_stops_at_the_licence_gate()
    {
        // With unlocked false, the licence registered by RegisterServices stays in force, and in
        // this setup it does not unlock.
        using var host = new Host(unlocked: false);

        var result = await host.Get<IIntentRunner>().RunAsync(new ListJobTemplates(), IntentStart.User("app"));

        // The result's reason is passed as the failure message, so a run that failed for another
        // cause shows that cause.
        Assert.True(LicenceIntentGate.BlockedByLicence(result), result.Reason);
    }

    [Fact]
    public async Task An_intent_whose_prerequisite_fails_is_blocked_with_the_reason()
    {
        using var host = new Host();

        // Started as by the AI, GetJob's prerequisite fails for this id. The runner returns a
        // Blocked result with the id in its reason instead of throwing.
        var result = await host.Get<IIntentRunner>().RunAsync(new GetJob("0123456789abcdef01234567"), IntentStart.Ai("app"));

        Assert.Equal(IntentOutcome.Blocked, result.Outcome);
        Assert.Contains("0123456789abcdef01234567", result.Reason);
    }

    [Fact]
    public async Task Consent_on_a_job_given_to_one_caller_does_not_cover_another()
    {
        // A bare provider holding only an alert service whose confirmations answer true and then
        // false, in that order.
        var services = new ServiceCollection().AddSingleton<IAlertService>(new Answers(true, false)).BuildServiceProvider();
        var confirmation = new AlertIntentConfirmation(services, new JobIntentConsent());
        var intent = new FinishJob("job-1");
        var descriptor = IntentDescriptor.Of(typeof(FinishJob));

        // Caller a is asked first and takes the queued true.
        Assert.True(await confirmation.ConfirmAsync(descriptor, intent, new IntentStart(IntentOrigin.Agent) { Caller = new IntentCaller("a", "Agent A", IntentCallerRights.Default) }, default));
        // If the consent given to caller a covered caller b, ConfirmAsync would return true
        // without asking. A false result shows that b was asked and took the queued false.
        Assert.False(await confirmation.ConfirmAsync(descriptor, intent, new IntentStart(IntentOrigin.Agent) { Caller = new IntentCaller("b", "Agent B", IntentCallerRights.Default) }, default));
    }

    /// <summary>Gives the user's answers to the confirmations in turn.</summary>
    private sealed class Answers(params bool[] answers) : IAlertService
    {
        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException when more confirmations are asked than
        /// answers were given, which fails the test.
        /// </summary>
        private readonly Queue<bool> _answers = new(answers);
        public Task ShowError(string title, string message) => Task.CompletedTask;
        /// <summary>
        /// Only ShowConfirm takes an answer from the queue. The other dialogs complete at once, and
        /// ShowInput always returns null.
        /// </summary>
        public Task ShowMessage(string title, string message, AlertStyle style = AlertStyle.Informational) => Task.CompletedTask;
        public Task<bool> ShowConfirm(string title, string message, AlertConfirmOptions? options = null) => Task.FromResult(_answers.Dequeue());
        public Task<string?> ShowInput(string title, string message, AlertInputOptions? options = null) => Task.FromResult<string?>(null);
    }
}

public sealed class ChatTests
{
    [Fact]
    public async Task A_chat_turn_calls_a_tool_and_answers_with_its_result()
    {
        // The fake provider is declared before the host, so the using statements dispose the host
        // first and the endpoint last.
        using var provider = new FakeOpenAi();
        using var host = new Host();
        // Points the Custom provider at the fake's address, which ends in /v1.
        host.Get<AiSettingsStore>().Save(new AiSettings { Provider = AiProvider.Custom, Model = "test-model", BaseUrl = provider.BaseUrl });
        var session = host.Get<IAiChatService>().GetOrCreate("main");

        // Send runs the whole turn. The first request gets back a tool call for
        // get_application_state, and the service runs that tool. The second request carries the
        // tool result and gets back the text answer.
        await session.Send("Which windows are open?");

        // Exactly one tool call item must be in the session, and it must have succeeded.
        var call = Assert.Single(session.Items.OfType<ToolCallItem>());
        Assert.Equal(ToolCallState.Succeeded, call.State);
        Assert.Equal("No window is open.", session.Items.OfType<AssistantMessageItem>().Last().Text);
        // Two requests are made, one for each round with the provider.
        Assert.Equal(2, provider.Requests.Count);
        // The second request must hold the quoted string tool, which is also the key the fake uses
        // to choose its answer.
        Assert.Contains("\"tool\"", provider.Requests[1]);
    }

    [Fact]
    public async Task A_provider_without_an_address_is_reported_as_not_configured()
    {
        using var host = new Host();
        // No BaseUrl is given, so the Custom provider has no address.
        host.Get<AiSettingsStore>().Save(new AiSettings { Provider = AiProvider.Custom, Model = "test-model" });
        var session = host.Get<IAiChatService>().GetOrCreate("main");

        await session.Send("Hello");

        // The missing address is reported as exactly one error item in the session, not as an
        // exception out of Send.
        Assert.Contains("not configured", Assert.Single(session.Items.OfType<ErrorItem>()).Message);
    }

    /// <summary>An OpenAI-compatible chat endpoint on 127.0.0.1: a tool call first, then a text answer once the tool result comes back.</summary>
    private sealed class FakeOpenAi : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _serving;

        public FakeOpenAi()
        {
            var port = FreePort();
            // BaseUrl ends in /v1 while the listener prefix below is the root. Any path under the
            // port, such as one the client adds after /v1, reaches Serve.
            BaseUrl = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Serve runs on the thread pool and keeps answering until the listener stops.
            _serving = Task.Run(Serve);
        }

        public string BaseUrl { get; }

        public List<string> Requests { get; } = [];

        private async Task Serve()
        {
            // Stop and Close in Dispose make GetContextAsync throw. The catch below then ends the
            // loop.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The whole request body is read and kept in Requests so the test can check later
                // what the client sent.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                Requests.Add(body);
                // The match includes the closing quote, so a key such as tools does not count.
                // Only a request that carries the quoted string tool gets the text answer. Any
                // other request gets the tool call.
                var chunks = body.Contains("\"tool\"")
                    ? new[]
                    {
                        """{"id":"c2","object":"chat.completion.chunk","created":1,"model":"test-model","choices":[{"index":0,"delta":{"role":"assistant","content":"No window is open."},"finish_reason":null}]}""",
                        """{"id":"c2","object":"chat.completion.chunk","created":1,"model":"test-model","choices":[{"index":0,"delta":{},"finish_reason":"stop"}]}""",
                    }
                    : new[]
                    {
                        """{"id":"c1","object":"chat.completion.chunk","created":1,"model":"test-model","choices":[{"index":0,"delta":{"role":"assistant","tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"get_application_state","arguments":"{}"}}]},"finish_reason":null}]}""",
                        """{"id":"c1","object":"chat.completion.chunk","created":1,"model":"test-model","choices":[{"index":0,"delta":{},"finish_reason":"tool_calls"}]}""",
                    };
                // Server-sent events framing: each chunk becomes data: followed by the JSON and a
                // blank line, and the stream ends with data: [DONE]. For example, the two
                // tool-call chunks give three data lines in all.
                var text = string.Concat(chunks.Select(chunk => $"data: {chunk}\n\n")) + "data: [DONE]\n\n";
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentType = "text/event-stream";
                // Setting the content length from the byte count tells the client where the
                // response ends before Close.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free loopback port, which is read
            // back and then released for the HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Stop ends listening and Close releases the listener, which also ends the Serve loop.
            _listener.Stop();
            _listener.Close();
        }
    }
}

public sealed class ImageLabTests
{
    /// <summary>20 × 20 black with a white 10 × 10 square: a quarter of the picture.</summary>
    private static LayerStack Square()
    {
        // Three bytes per pixel in row-major order. Pixel (x, y) starts at byte (y × 20 + x) × 3,
        // so pixel (5, 5) starts at byte 315.
        var rgb = new byte[20 * 20 * 3];
        // Rows and columns 5 through 14 give 10 × 10 = 100 white pixels out of 400, which is 25
        // percent of the picture.
        for (var y = 5; y < 15; y++)
            for (var x = 5; x < 15; x++)
                rgb.AsSpan((y * 20 + x) * 3, 3).Fill(255);
        return LayerStack.FromImage(20, 20, rgb);
    }

    [Fact]
    public async Task A_pipeline_thresholds_a_small_image()
    {
        using var host = new Host();
        var registry = host.Get<ImageLabStepRegistry>();
        // CreateStep returns null for an unknown id. The steps run in this order: grayscale, then
        // threshold.
        var steps = new[] { registry.CreateStep("grayscale")!, registry.CreateStep("threshold")! };

        var run = await host.Get<ImageLabPipelineRunner>().Run(Square(), steps, CancellationToken.None);

        var last = run.Stages[^1];
        Assert.Null(last.Error);
        // The covered area is a percentage: 100 of 400 pixels is 25. It is compared to 3 decimal
        // places.
        Assert.Equal(25, last.Metrics.Single(metric => metric.Id == "threshold.coveredArea").Value, 3);
        // Thresholding must leave a mask layer in the final stack.
        Assert.Contains(run.FinalStack!.Layers, layer => layer.Kind == LayerKind.Mask);
    }

    [Fact]
    public async Task A_step_without_the_layer_it_needs_stops_the_run_at_that_stage()
    {
        using var host = new Host();
        // label-objects runs alone on a plain image, so the layer it needs is not there.
        var steps = new[] { host.Get<ImageLabStepRegistry>().CreateStep("label-objects")! };

        var run = await host.Get<ImageLabPipelineRunner>().Run(Square(), steps, CancellationToken.None);

        // The run stops at that stage and records an error on it rather than throwing.
        Assert.Contains("needs a", run.Stages[^1].Error);
    }

    [Fact]
    public async Task A_new_particle_count_step_runs_before_it_has_colour_classes()
    {
        using var host = new Host();
        // A particle-count step fresh from the registry has no colour classes set yet.
        var steps = new[] { host.Get<ImageLabStepRegistry>().CreateStep("particle-count")! };

        var run = await host.Get<ImageLabPipelineRunner>().Run(Square(), steps, CancellationToken.None);

        Assert.Null(run.Stages[^1].Error);
    }

    [Fact]
    public void A_half_transparent_layer_keeps_its_colour_on_an_empty_canvas()
    {
        var stack = LayerStack.FromImage(1, 1, [200, 100, 50]);
        // The with expression copies the layer with only its display replaced, and With puts the
        // copy into the stack.
        stack = stack.With(stack.Layers[0] with { Display = new LayerDisplay(Opacity: 0.5) });

        // Compose returns RGBA. The colour stays 200, 100, 50 and is not darkened over the empty
        // canvas. The alpha is 0.5 × 255 = 127.5, which comes out as 128.
        Assert.Equal([200, 100, 50, 128], LayerImaging.Compose(stack));
    }

    [Fact]
    public void A_step_package_with_a_quote_in_its_title_loads_and_compiles()
    {
        using var host = new Host();
        // A title with a double quote and an author with a backslash, both characters that JSON
        // and C# strings must escape.
        var package = new StepProjectScaffolder().Create(host.Folder, "Say \"hi\"", "A\\B");

        // Read returns the manifest and sets problem when it cannot read the file. A null problem
        // means the escaped text read back.
        var manifest = StepManifestReader.Read<StepPackageManifest>(Path.Combine(package.PackagePath, "step.json"), out var problem);
        Assert.Null(problem);
        Assert.Equal(("Say \"hi\"", "A\\B"), (manifest!.Title, manifest.Author));
        // Compiles every .cs file the scaffolder wrote under the id say-hi.
        var build = new StepPackageCompiler().Build("say-hi", Directory.GetFiles(package.PackagePath, "*.cs"), []);
        // The compiler's error messages are joined into the failure message.
        Assert.True(build.Succeeded, string.Join("; ", build.Errors.Select(error => error.Message)));
    }
}

public sealed class JobTests
{
    /// <summary>A finished job whose one spot holds the two rows of a CSV table imported as the open dialog imports it.</summary>
    private static async Task<Job> Measured(Host host)
    {
        var measurements = host.Get<IMeasurementService>();
        var file = Path.Combine(host.Folder, "panels.csv");
        // A three-line CSV: a header, then rows A and B.
        await File.WriteAllTextAsync(file, "Sample,Gloss 60\nA,88.5\nB,90.25\n");
        // The importer is the one DescribeImport recommends, as the open dialog picks it.
        // ImportPath returns the new bundle's id, and its progress callback is ignored here.
        var bundleId = await measurements.ImportPath(file, (await measurements.DescribeImport(file)).RecommendedId, CancellationToken.None, _ => { });
        var bundle = (await measurements.GetMeasurementBundle(bundleId!))!;
        // The job exists only in memory. Its one Position node lists the bundle's metric ids, and
        // the node's result holds the ids of the bundle's measurements.
        return new Job
        {
            Name = "Hull 7",
            Status = JobStatus.Completed,
            OverallVerdict = JobVerdict.Pass,
            ResultBundleId = bundleId,
            TemplateSnapshot = new JobTemplate
            {
                Name = "Hull roughness",
                Nodes = [new JobNode { NodeId = "spot", Kind = JobNodeKind.Position, Name = "Spot 1", MetricIds = [.. bundle.Metrics.Select(metric => metric.MetricId)] }],
            },
            Results = [new JobNodeResult { NodeId = "spot", MeasurementIds = await measurements.GetMeasurementIds(bundle), Verdict = JobVerdict.Pass }],
        };
    }

    [Fact]
    public async Task A_job_run_exports_as_csv_and_json()
    {
        using var host = new Host();
        var job = await Measured(host);
        var exports = host.Get<IJobExportService>();
        var csv = Path.Combine(host.Folder, "hull.csv");
        var json = Path.Combine(host.Folder, "hull.json");

        // The export format is chosen by id, and the two formats write to separate files.
        await exports.Export(job, "zalralix.job.csv-readings", csv);
        await exports.Export(job, "zalralix.job.json", json);

        var table = await File.ReadAllTextAsync(csv);
        // The header row carries the imported table's own column names after the job's leading
        // columns.
        Assert.Contains(",Sample,Gloss 60", table);
        // Each reading row gives the node name, its kind and a reading number starting at 1, then
        // the table's values as they were in the file.
        Assert.Contains(",Spot 1,Position,1,,,A,88.5", table);
        Assert.Contains(",Spot 1,Position,2,,,B,90.25", table);
        // The JSON file must parse and must carry the job's name.
        var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(json));
        Assert.Contains("Hull 7", document.RootElement.GetRawText());
    }

    [Fact]
    public async Task An_unknown_export_format_is_refused_and_writes_nothing()
    {
        using var host = new Host();
        var path = Path.Combine(host.Folder, "hull.xyz");

        // An unknown format id throws InvalidOperationException before any file is created at the
        // target path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IJobExportService>().Export(new Job { Name = "Hull 7" }, "no.such.format", path));

        Assert.False(File.Exists(path));
    }

    [Fact]
    public void A_criterion_without_a_metric_is_named_beside_a_metric_table()
    {
        using var host = new Host();
        // A metric table with one entry, DFT, which the rule below does not refer to.
        var metrics = new Dictionary<string, Schema.Metric> { ["DFT"] = new("DFT", "Thickness", [], Schema.DataTypes.Decimal) };

        var name = new JobText(host.Get<Microsoft.Extensions.Localization.IStringLocalizer<Global>>())
            .RuleName(new AcceptanceRule { RuleId = "pass", MetricId = null!, Statistic = RuleStatistic.ImageLabPass }, metrics);

        // With no metric to look up, RuleName must still return a name that is not blank.
        Assert.False(string.IsNullOrWhiteSpace(name));
    }

    [Fact]
    public void A_running_job_whose_data_is_recycled_is_settled_as_aborted()
    {
        var job = new Job { Name = "Hull 7", Status = JobStatus.InProgress, OverallVerdict = JobVerdict.Pass };

        // Change returns true when it altered the job. Moving the job's data into the recycle bin
        // ends an in-progress job as aborted.
        Assert.True(JobDataLoss.Change(job, JobDataState.InRecycleBin, DateTime.Now, "tester", "panels"));

        Assert.Equal(JobStatus.Aborted, job.Status);
    }

    [Fact]
    public void A_template_with_capitalised_field_names_keeps_its_steps()
    {
        // The keys are Title and Steps, capitalised, and they must still fill Name and Nodes.
        var template = JobTemplateJson.Parse("""{ "Title": "Hull", "Steps": [ { "Kind": "Instruction", "Name": "Wipe" } ] }""", []);

        Assert.Equal("Hull", template.Name);
        Assert.Equal("Wipe", Assert.Single(template.Nodes).Name);
    }
}

public sealed class PorterTests
{
    [Fact]
    public async Task A_scaffolded_porter_compiles_and_imports_a_file()
    {
        using var host = new Host();
        // Scaffolds a porter project that refers to the assembly holding PorterImporter at its
        // location on disk.
        var folder = PorterScaffolder.Create(host.Folder, "Acme Gloss", typeof(PorterImporter).Assembly.Location);
        var build = new StepPackageCompiler([typeof(PorterImporter).Assembly], "Porter")
            .Build("acme-gloss", Directory.GetFiles(folder, "*.cs"), []);
        Assert.True(build.Succeeded, string.Join("; ", build.Errors.Select(error => error.Message)));
        // The porter is put together by hand. Each type in the built assembly that derives from
        // PorterImporter is created through its parameterless constructor.
        var porter = new LoadedPorter
        {
            Folder = folder,
            Importers = build.Assembly!.GetTypes().Where(type => type.IsSubclassOf(typeof(PorterImporter)))
                .Select(type => (PorterImporter)Activator.CreateInstance(type)!).ToList(),
        };

        // The file uses semicolons between fields and a decimal comma, so 88,5 must be read as
        // 88.5.
        var test = await PorterProjectService.Test(porter, "panel.csv",
            Encoding.UTF8.GetBytes("Sample;Gloss 60\nA;88,5\nB;91\n"), null, CancellationToken.None);

        Assert.True(test.Succeeded, test.Error);
        // Each row becomes a measurement named by its Sample value, in file order.
        Assert.Equal(["A", "B"], test.Context!.Measurements.Select(measurement => measurement.Name));
        Assert.Equal(88.5, test.Context.Measurements[0].Values.Single().Value);
    }

    [Fact]
    public async Task Without_the_porters_licence_no_porter_is_built()
    {
        using var host = new Host();
        // The Host unlocks only the Zalralix licence, not the licence for porters.
        var porters = host.Get<PorterProjectService>();
        var folder = PorterScaffolder.Create(host.Folder, "Acme Gloss", typeof(PorterImporter).Assembly.Location);

        // BuildDraft reports the refusal in its result, with the reason in ManifestError, rather
        // than throwing.
        var porter = await porters.BuildDraft(folder);

        Assert.False(porter.Succeeded);
        Assert.Contains("licence", porter.ManifestError);
    }
}

public sealed class SyntheticDataTests
{
    [Fact]
    public async Task Synthetic_data_is_refused_without_its_licence()
    {
        using var host = new Host();
        var service = host.Get<SyntheticDataService>();

        // Generate refuses with a UserMessageException that mentions the licence, even though the
        // Zalralix licence is unlocked.
        var refusal = await Assert.ThrowsAsync<UserMessageException>(() => service.Generate(new SyntheticRequest { Kind = SyntheticKind.Device }));

        Assert.Contains("licence", refusal.Message);
        // IsLicensed agrees with the refusal.
        Assert.False(await service.IsLicensed());
    }
}

public sealed class GlossTests
{
    /// <summary>A 12 × 10 height map whose left half stands 2 µm above the right, stored as the gloss plot file.</summary>
    private static (CompactMeasurement Measurement, byte[] Plot) Stepped(string? json = null)
    {
        // 120 = 12 × 10 heights in row-major order. Columns 0 to 5 are 2.0 and columns 6 to 11 are
        // 0.0. For example, i = 13 is column 1 and gives 2.0.
        var heights = Enumerable.Range(0, 120).Select(i => i % 12 < 6 ? 2.0 : 0.0);
        // In a $$ raw string, single braces are literal JSON and double braces interpolate the
        // height list.
        json ??= $$"""{"columns":12,"rows":10,"pixelSizeX":0.01,"pixelSizeY":0.01,"heightData":[{{string.Join(",", heights)}}]}""";
        var measurement = new CompactMeasurement
        {
            Identifier = "m1",
            Data = [new CompactData("Dbl0006", 80.0)],
            Files = [new FileCollection("Pd3D0002", [new FileReference("plot", "plot.json", "application/json", "")])],
        };
        return (measurement, Encoding.UTF8.GetBytes(json));
    }

    [Fact]
    public async Task Gloss_statistics_of_a_small_height_grid()
    {
        var (measurement, plotFile) = Stepped();

        // The file loader ignores the reference it is given and returns the plot bytes.
        var (found, plot) = await GlossCompactMeasurementParser.TryResolveGlossPlot3D(measurement, _ => Task.FromResult(plotFile));
        var abbott = HeightmapTopographyMath.ComputeAbbott(plot)!;
        using var host = new Host();
        var graph = host.Get<IGraphService>().BuildGlossInteractiveGraph(measurement, 1, 3, 5, horizontalSlice: true, plot: plot);

        Assert.True(found);
        Assert.Equal((12, 10), (plot!.Columns, plot.Rows));
        Assert.Equal(80, GlossCompactMeasurementParser.TryParseGlossGu(measurement));
        // The Abbott curve's X runs from 0 to 100.
        Assert.Equal((0, 100), (abbott.Curve[0].X, abbott.Curve[^1].X));
        // Y never rises from one point to the next along the curve.
        Assert.True(abbott.Curve.Zip(abbott.Curve.Skip(1)).All(pair => pair.First.Y >= pair.Second.Y));
        // The two levels are 2 apart, so the curve must fall by more than 1 from its first point
        // to its last.
        Assert.True(abbott.Curve[0].Y - abbott.Curve[^1].Y > 1);
        // A horizontal slice crosses the 12 columns, giving 12 profile points.
        Assert.Equal(12, graph.ProfileLine.Count);
        Assert.NotNull(graph.ImagePng);
    }

    [Fact]
    public async Task A_plot_with_fewer_heights_than_its_size_is_not_read()
    {
        // Only 3 heights for 12 × 10 = 120 cells.
        var (measurement, plotFile) = Stepped("""{"columns":12,"rows":10,"heightData":[1,2,3]}""");

        var (found, plot) = await GlossCompactMeasurementParser.TryResolveGlossPlot3D(measurement, _ => Task.FromResult(plotFile));

        // The short plot is rejected: found is false and no plot is returned.
        Assert.False(found);
        Assert.Null(plot);
    }
}
