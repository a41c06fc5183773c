/*
 * Writes a job as a CSV file meant to open as one sheet in a spreadsheet. It starts with a
 * two-column block of job metadata and header fields, then a blank line. A fourteen-column grid
 * follows: job-level rule rows first, then for each step a step row and that step's rule rows.
 * Every cell goes through JobCsv, so the separator, quoting, numbers and times follow the export
 * culture.
 */
using System.Text;
using Zalralix.Porters;

namespace Zalralix.Services.Jobs;

/// <summary>The job overview as CSV: header, job rules, then every part with its readings,
/// answer, rules and verdict. Metadata leads and grid blocks follow, so the file opens in
/// a spreadsheet as one readable sheet.</summary>
public sealed class CsvSummaryJobExporter : PorterJobExporter
{
    public override string Id => "zalralix.job.csv-summary";
    public override string DisplayName => "CSV – summary";
    public override string FileExtension => ".csv";

    public override void Export(PorterJob job, PorterExportContext context)
    {
        var culture = context.Culture;
        // The separator depends on the culture: it is ";" where the decimal separator is a comma
        // (for example de-DE), otherwise ",".
        var separator = JobCsv.Separator(culture);
        var output = new StringBuilder();

        JobCsv.Line(output, separator, new[] { "Job", job.Name });
        // Name and version share one cell, so template "Gauge" at version 3 becomes "Gauge (v3)".
        JobCsv.Line(output, separator, new[] { "Template", job.TemplateName + " (v" + job.TemplateVersion + ")" });
        JobCsv.Line(output, separator, new[] { "Status", job.Status });
        JobCsv.Line(output, separator, new[] { "Verdict", job.Verdict ?? "" });
        JobCsv.Line(output, separator, new[] { "Operator", job.Operator ?? "" });
        // JobCsv.Time writes local time as yyyy-MM-dd HH:mm:ss, and a null time as an empty cell.
        JobCsv.Line(output, separator, new[] { "Started", JobCsv.Time(job.StartedAt) });
        JobCsv.Line(output, separator, new[] { "Completed", JobCsv.Time(job.CompletedAt) });
        foreach (var field in job.Header)
            JobCsv.Line(output, separator, new[] { field.Label, field.Value ?? "" });
        // A bare line break leaves a blank row between the metadata block and the grid.
        output.Append("\r\n");

        JobCsv.Line(output, separator, new[]
        {
            "Group", "Step", "Kind", "Readings", "Answer", "Rule", "Value", "Count",
            "Lower", "Upper", "Target lower", "Target upper", "Verdict", "Notes",
        });

        // Job rules carry "(job)" in the Step column to set them apart from step rows. Their
        // warning bounds fill the Target lower and Target upper columns. Number leaves null, NaN
        // or infinite values empty.
        foreach (var rule in job.Rules)
            JobCsv.Line(output, separator, new[]
            {
                "", "(job)", "", "", "", rule.Name, JobCsv.Number(rule.Value, culture),
                rule.Count.ToString(culture), JobCsv.Number(rule.Lower, culture), JobCsv.Number(rule.Upper, culture),
                JobCsv.Number(rule.WarningLower, culture), JobCsv.Number(rule.WarningUpper, culture), rule.Verdict, "",
            });

        foreach (var step in job.AllSteps())
        {
            // A step row fills only the first five columns and Verdict and Notes; a skipped step
            // shows "(skipped)" instead of its answer.
            JobCsv.Line(output, separator, new[]
            {
                step.Group, step.Name, step.Kind, step.Readings.Count.ToString(culture),
                step.Skipped ? "(skipped)" : step.Answer, "", "", "", "", "", "", "", step.Verdict, step.Notes,
            });
            // Each rule row repeats the step's group and name, so the row still identifies its
            // step after sorting or filtering.
            foreach (var rule in step.Rules)
                JobCsv.Line(output, separator, new[]
                {
                    step.Group, step.Name, "", "", "", rule.Name, JobCsv.Number(rule.Value, culture),
                    rule.Count.ToString(culture), JobCsv.Number(rule.Lower, culture), JobCsv.Number(rule.Upper, culture),
                    JobCsv.Number(rule.WarningLower, culture), JobCsv.Number(rule.WarningUpper, culture), rule.Verdict, "",
                });
        }

        // The whole text is built in memory first and then handed to the context in a single
        // write.
        context.WriteText(output.ToString(), true);
    }
}
