using System.Text;
using Zalralix.Porters;

namespace Zalralix.Services.Jobs;

/// <summary>A job as a CSV table: one row per reading of every part, the job header,
/// the part's answer and verdict repeated on each row. A spreadsheet sorts it by test,
/// pivots it and draws the distribution — the reason to export in the first place.</summary>
public sealed class CsvReadingsJobExporter : PorterJobExporter
{
    public override string Id => "zalralix.job.csv-readings";
    public override string DisplayName => "CSV – readings";
    public override string FileExtension => ".csv";

    public override void Export(PorterJob job, PorterExportContext context)
    {
        var culture = context.Culture;
        // A comma-decimal culture gets ";" so number cells such as "3,5" are not split into two
        // columns.
        var separator = JobCsv.Separator(culture);
        var output = new StringBuilder();

        var header = new List<string> { "Job", "Template", "Operator" };
        header.AddRange(job.Header.Select(field => field.Label));
        header.AddRange(new[] { "Group", "Step", "Kind", "Reading", "Timestamp", "Step verdict" });
        // Appends the unit in brackets only when one is set, e.g. "Diameter [mm]"; otherwise just
        // the name.
        header.AddRange(job.Metrics.Select(metric => string.IsNullOrWhiteSpace(metric.Unit)
            ? metric.Name : metric.Name + " [" + metric.Unit + "]"));
        JobCsv.Line(output, separator, header);

        foreach (var step in job.AllSteps())
        {
            // Pairs each reading with its position so the Reading column counts from 1 within its
            // step.
            foreach (var (reading, index) in step.Readings.Select((value, i) => (value, i)))
            {
                // Repeats the job and header values on each row so every row stands alone when
                // sorted or filtered.
                var row = new List<string> { job.Name, job.TemplateName, job.Operator };
                row.AddRange(job.Header.Select(field => field.Value));
                row.AddRange(new[]
                {
                    step.Group, step.Name, step.Kind,
                    (index + 1).ToString(culture),
                    JobCsv.Time(reading.Timestamp),
                    step.Verdict,
                });
                // A numeric value wins over a text one for the same metric; with neither, the cell
                // is left empty.
                row.AddRange(job.Metrics.Select(metric =>
                    reading.Values.TryGetValue(metric.Id, out var value) ? JobCsv.Number(value, culture)
                    : reading.Texts.GetValueOrDefault(metric.Id, "")));
                JobCsv.Line(output, separator, row);
            }
        }

        // Every row must keep the header's column count, since metric columns are matched by
        // position.
        context.WriteText(output.ToString(), true);
    }
}
