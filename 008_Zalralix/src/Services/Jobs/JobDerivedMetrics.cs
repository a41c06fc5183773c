using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Zalralix.Analysis;
using Zalralix.Services.Analysis;
using Schema;

namespace Zalralix.Services.Jobs
{
    // The metric pickers a job dialog offers: the formulas built on the schema the window reads,
    // and the analysis extension outputs the extensions themselves declare.
    public static class JobDerivedMetrics
    {
        // The numeric outputs of every enabled and available extension, each in the group the
        // extension names itself by. Each extension declares against the schema's metrics plus
        // the outputs of the extensions before it; names and units come from the extensions.
        public static async Task<IReadOnlyList<JobAnalysisMetric>> ForSchema(DeviceSchema schema, IExtensionRegistry registry)
        {
            // The bundle grows as each extension runs, so a later extension sees the outputs of
            // the earlier ones; the order of registry.Extensions matters.
            var bundle = new MeasurementBundle
                { Identifier = "", Name = schema.Name ?? "", Metrics = (schema.Metrics ?? []).ToList() };
            var metrics = new List<JobAnalysisMetric>();
            foreach (var extension in registry.Extensions)
            {
                var id = extension.Info.Id;
                // Disabled or unavailable extensions add nothing, and their outputs are also
                // hidden from the extensions after them.
                if (!await registry.IsEnabled(id) || !await registry.IsAvailable(id)) continue;

                var group = ExtensionTexts.Localize(extension.Info.Names, id);
                var outputs = extension
                    .Declare(ExtensionMapping.ToExtensionBundle(bundle, _ => false), await registry.GetDatabaseDefault(id))
                    .SelectMany(declared => declared.Outputs)
                    .ToList();
                // Every output is fed forward, but only numeric ones become pickable metrics.
                bundle.Metrics.AddRange(outputs.Select(output => ExtensionMapping.ToMetric(output, extension.Info)));
                metrics.AddRange(outputs
                    .Where(output => output.DataType == ExtensionDataType.Decimal)
                    .Select(output => new JobAnalysisMetric(output.MetricId,
                        ExtensionTexts.Localize(output.Names, output.MetricId), output.Unit, group)));
            }
            return metrics;
        }

        public static IReadOnlyList<JobAnalysisMetric> Formulas(IEnumerable<FormulaColumn> columns, string group)
        {
            // Columns without an identifier or with a non-number result are left out; names sort
            // case-insensitively in the current culture.
            return columns.Where(column => column.Identifier != null && column.ResultType == FormulaResultType.Number)
                .OrderBy(column => column.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(column => new JobAnalysisMetric(column.MetricId, column.Name, column.Unit, group))
                .ToList();
        }

        // The analysis extensions a workflow's acceptance rules draw on, plus every extension
        // they depend on, in the registry's order. What is enabled at the time has nothing to do
        // with it.
        public static IReadOnlyList<IAnalysisExtension> ExtensionsFor(JobTemplate template, IExtensionRegistry registry)
        {
            var metricIds = JobExportBuilder.AllRules(template).Select(pair => pair.Rule.MetricId)
                .Where(registry.IsExtensionMetricId).ToHashSet(StringComparer.Ordinal);

            // Each extension whose metric id prefix a rule's metric starts with, then every
            // extension those depend on.
            var needed = registry.Extensions
                .Where(extension => !string.IsNullOrEmpty(extension.Info.MetricIdPrefix)
                                    && metricIds.Any(id => id.StartsWith(extension.Info.MetricIdPrefix,
                                        StringComparison.Ordinal)))
                .Select(extension => extension.Info.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Repeats until a pass adds nothing, so dependencies of dependencies are found; a
            // cycle still ends because ids only get added.
            bool grew = true;
            while (grew)
            {
                grew = false;
                // A dependency id that no registered extension has stays in needed but is left out
                // of the result.
                foreach (var id in registry.Extensions.Where(extension => needed.Contains(extension.Info.Id))
                             .SelectMany(extension => extension.Info.DependsOn).ToList())
                    grew |= needed.Add(id);
            }
            // The result follows registry order, not dependency order.
            return registry.Extensions.Where(extension => needed.Contains(extension.Info.Id)).ToList();
        }

        public static IReadOnlyList<string> FormulaIdsFor(JobTemplate template)
        {
            // Keeps the part after the prefix, so "Formula_abc" gives "abc"; a rule repeated
            // across nodes yields its id once.
            return JobExportBuilder.AllRules(template).Select(pair => pair.Rule.MetricId)
                .Where(id => id.StartsWith("Formula_", StringComparison.Ordinal))
                .Select(id => id.Substring("Formula_".Length))
                .Distinct(StringComparer.Ordinal).ToList();
        }
    }
}
