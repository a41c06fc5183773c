/*
 * Exercises the porter SDK with two small in-test plug-ins. An importer detects a
 * semicolon-separated gloss file and feeds metrics, measurements and warnings into an import
 * context. An exporter writes a job's step tree as text through an export context. The import test
 * inspects what the context collected and checks file helpers: encoding, sibling lookup, heightmap
 * size checks and cancellation. The export test pins step order, culture-aware numbers and the
 * byte-order mark, and a theory pins which API versions are compatible.
 */
using System.Globalization;
using System.Text;
using Zalralix.Porters;

namespace Schema.Tests;

public sealed class PorterTests
{
    private sealed class GlossImporter : PorterImporter
    {
        public override PorterConfidence Detect(PorterFile file)
            => file.Extension == ".gls" && file.StartsWith("GLOSS") ? PorterConfidence.Certain : PorterConfidence.None;

        public override void Import(PorterFile file, PorterImportContext context)
        {
            context.Metric("GLOSS_60", "Gloss 60°", unit: "GU").Decimals = 1;
            foreach (var line in file.Lines.Skip(1).Where(line => line.Length > 0))
            {
                var cells = line.Split(';');
                // Number must accept "92,5" and "1e2" (decimal comma and exponent). "x" gives null
                // and is skipped with a warning.
                if (PorterFile.Number(cells[1]) is not { } value) { context.Warn("Skipped " + line); continue; }
                // This second declaration of GLOSS_60, with another name and type, is expected to
                // leave the first one untouched.
                context.Metric("GLOSS_60", "ignored", PorterValueType.Text);
                // Each measurement stores a scalar and a two-element array holding the value and
                // its half, so S3 gets 100 and 50.
                context.Measurement(cells[0]).Value("GLOSS_60", value).Array("CURVE", [value, value / 2]);
            }
        }
    }

    private sealed class LinesExporter : PorterJobExporter
    {
        public override string FileExtension => ".txt";

        public override void Export(PorterJob job, PorterExportContext context)
        {
            // Only the first write asks for a byte-order mark, and the test expects exactly one at
            // the start.
            context.WriteText(job.Name + "\n", byteOrderMark: true);
            // Groups come before their children. A step with no verdict prints "-", and one with
            // no readings prints an empty list.
            foreach (var step in job.AllSteps())
                context.WriteText(string.Join("\t", step.Name, step.Verdict ?? "-",
                    string.Join(",", step.Readings.Select(r => r.Values["GLOSS_60"].ToString(context.Culture)))) + "\n");
        }
    }

    [Fact]
    public void ImportContextCollectsWhatTheImporterReads()
    {
        // Line endings mix CRLF, LF and a lone CR, behind a UTF-8 mark, so Lines must split on all
        // three.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("GLOSS\r\nS1;92,5\nS2;x\rS3;1e2\n")).ToArray();
        // The sibling callback answers only "panel.ini" and throws for any other name.
        var file = new PorterFile("Panel.GLS", bytes, name => name == "panel.ini" ? [1] : throw new FileNotFoundException());
        var importer = new GlossImporter { Registration = new PorterRegistration("acme.gloss", "Acme gloss", "1.0", "abc") };
        var context = new PorterImportContext();

        Assert.Equal(PorterConfidence.Certain, importer.Detect(file));
        importer.Import(file, context);

        var metric = Assert.Single(context.Metrics);
        Assert.Equal(("Gloss 60°", PorterValueType.Number, "GU", 1), (metric.Name, metric.Type, metric.Unit, metric.Decimals));
        Assert.Equal(["S1", "S3"], context.Measurements.Select(m => m.Name));
        // Index counts accepted measurements only, so S3 gets 1 although it is the third data
        // line.
        Assert.Equal([0, 1], context.Measurements.Select(m => m.Index));
        Assert.Equal(92.5, context.Measurements[0].Values[0].Value);
        Assert.Equal(new List<double> { 100, 50 }, context.Measurements[1].Values[1].Value);
        Assert.Equal(["Skipped S2;x"], context.Warnings);
        Assert.Equal(("acme.gloss", "Acme gloss"), (importer.Id, importer.DisplayName));
        Assert.Equal([1], file.Sibling("panel.ini"));
        // A lone 0xE9 is not valid UTF-8, yet Text yields é, so such bytes are decoded with a
        // single-byte fallback.
        Assert.Equal("é", new PorterFile("a.txt", [0xE9]).Text);
        // Three values cannot fill a 2 by 2 grid, so Heightmap throws.
        Assert.Throws<ArgumentException>(() => context.Measurements[0].Heightmap("H", 2, 2, [1f, 2f, 3f], 0.1, 0.1));
        // With an already cancelled token, the first context call throws.
        Assert.Throws<OperationCanceledException>(() => new PorterImportContext(new CancellationToken(true)).Measurement());
    }

    [Fact]
    public void JobExportWritesEveryStepDepthFirstThroughTheContext()
    {
        static PorterJobReading Reading(double value) => new() { Values = new Dictionary<string, double> { ["GLOSS_60"] = value } };
        var job = new PorterJob
        {
            Name = "Panel check",
            Metrics = [new PorterJobMetric("GLOSS_60", "Gloss 60°", "GU")],
            Steps =
            [
                new PorterJobStep { Name = "Door", Kind = "Group", Children =
                [
                    new PorterJobStep { Name = "P1", Verdict = "Pass", Readings = [Reading(92.5), Reading(93)] },
                    new PorterJobStep { Name = "P2", Verdict = "Fail", Readings = [Reading(80.25)] },
                ] },
                new PorterJobStep { Name = "Photo" },
            ],
        };
        using var output = new MemoryStream();

        // German formatting turns 92.5 into 92,5, which is why the joined readings read "92,5,93".
        new LinesExporter().Export(job, new PorterExportContext(output) { Culture = CultureInfo.GetCultureInfo("de-DE") });

        var bytes = output.ToArray();
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        Assert.Equal("Panel check\nDoor\t-\t\nP1\tPass\t92,5,93\nP2\tFail\t80,25\nPhoto\t-\t\n", Encoding.UTF8.GetString(bytes[3..]));
    }

    /// <summary>
    /// Major 1 up to minor 1 is compatible, and a bare "1" counts. A newer minor, another major or
    /// null is not.
    /// </summary>
    [Theory]
    [InlineData("1.1", true)]
    [InlineData("1", true)]
    [InlineData("1.2", false)]
    [InlineData("2.0", false)]
    [InlineData(null, false)]
    public void OnlyPortersOfThisMajorAndNoNewerMinorAreCompatible(string? apiVersion, bool compatible)
        => Assert.Equal(compatible, PorterSdkVersion.IsCompatible(apiVersion));
}
