using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

public partial class TemplateDesigner
{
    // The schema supplying one node's analysis metrics: its own, falling back to the template's.
    private Jalsavo.DataVault.Entities.Business.Schemas.DeviceSchema? SchemaOf(JobNode node)
    {
        string? schemaId = node.DeviceSchemaId ?? _template?.DeviceSchemaId;
        return schemaId == null ? null : _schemas.FirstOrDefault(schema => schema.Identifier == schemaId);
    }

    private IReadOnlyList<JobAnalysisMetric> SchemaMetrics(JobNode node)
    {
        Jalsavo.DataVault.Entities.Business.Schemas.DeviceSchema? schema = SchemaOf(node);
        // When no schema resolves, every schema is pooled and each metric is grouped under its
        // schema's name. A metric id shared by several schemas is kept once, from the first schema
        // in _schemas order, because deduplication runs before sorting.
        IEnumerable<Jalsavo.DataVault.Entities.Business.Schemas.DeviceSchema> schemas =
            schema != null ? [schema] : _schemas;
        return schemas
            .SelectMany(candidate => (candidate.Metrics ?? []).Where(IsJudgeable)
                .Select(metric => new JobAnalysisMetric(
                    metric.MetricId, MetricDisplayNames.DisplayName(metric), metric.Unit,
                    schema == null ? candidate.Name : null)))
            .GroupBy(metric => metric.Id).Select(group => group.First())
            .OrderBy(metric => metric.Group).ThenBy(metric => metric.Label)
            .ToList();
    }

    // Header, array and spectral metrics are table-shaped, not a single acceptable value.
    private static bool IsJudgeable(Schema.Metric metric)
        => metric.DataType is Schema.DataTypes.Integer or Schema.DataTypes.Decimal
           && !(metric.IsArray ?? false)
           && !metric.MetricId.Contains('[')
           && !metric.MetricId.StartsWith("SPECTRAL", StringComparison.OrdinalIgnoreCase)
           && !metric.MetricId.Contains("HEADER", StringComparison.OrdinalIgnoreCase)
           && !(metric.Category?.Contains("header", StringComparison.OrdinalIgnoreCase) ?? false);

    // A device class selects the schema whose name holds its keyword.
    private string? SchemaForDeviceClass(string deviceClass)
    {
        string? keyword = deviceClass switch
        {
            "glossmeter" or "aesthetix" or "aesthetix-inline"
                or "aido" => "Default",
            "id-inline" => " ID",
            "tams" => "TAMS",
            _ => null
        };
        // The first schema whose name contains the keyword, matched case-insensitively, wins.
        // Unlisted device classes yield null and leave the schema unset.
        return keyword == null
            ? null
            : _schemas.FirstOrDefault(schema => schema.Name?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true)
                ?.Identifier;
    }

    // Device changes across the designer go through these: the schema follows when the designer
    // has not chosen one explicitly.
    private void SetTemplateDeviceClass(string deviceClass)
    {
        _template!.DeviceClass = deviceClass;
        // ??= keeps a schema the designer chose. It only fills in a schema when none is set, so
        // later device changes do not move it.
        _template.DeviceSchemaId ??= SchemaForDeviceClass(deviceClass);
    }

    private void SetStepDeviceClass(JobNode node, string deviceClass)
    {
        node.DeviceClass = deviceClass;
        // A step gets its own schema only when neither it nor the template has one. Otherwise the
        // inherited schema would be shadowed.
        if (node.DeviceSchemaId == null && _template?.DeviceSchemaId == null)
        {
            node.DeviceSchemaId = SchemaForDeviceClass(deviceClass);
        }
    }

    // A known metric is resolved from the analysis metrics first, then from the step's schema.
    // Unknown metrics keep their id and no unit.
    private JobAnalysisMetric KnownMetric(JobNode node, string metricId)
    {
        // The first match from any node's analysis is used, not only this node's.
        JobAnalysisMetric? recipe = _analysisMetrics.Values.SelectMany(metrics => metrics)
            .FirstOrDefault(metric => metric.Id == metricId);
        if (recipe != null)
        {
            return recipe;
        }
        JobAnalysisMetric? schema = SchemaMetrics(node).FirstOrDefault(metric => metric.Id == metricId);
        // Group is cleared so that a metric resolved from a pooled schema is not shown under that
        // schema's name.
        return schema != null
            ? schema with { Group = null }
            : new JobAnalysisMetric(metricId, MetricLabel(node, metricId), null, null);
    }

    private string MetricLabel(JobNode node, string metricId)
        => SchemaMetrics(node).FirstOrDefault(metric => metric.Id == metricId)?.Label ?? metricId;

    // Every metric a step could compare against: its own and its children's metrics, those the
    // template's rules use, an image step's analysis metrics, then the schema's.
    private IReadOnlyList<JobAnalysisMetric> StepMetrics(JobNode node)
    {
        // A trivial step is judged together with its children, so their metric ids are offered as
        // well. Any other step offers only its own.
        IEnumerable<JobNode> trivial = node.Kind != JobNodeKind.Decision ? [node] : node.Children.Prepend(node);
        List<JobAnalysisMetric> named = [.. trivial.SelectMany(candidate => candidate.MetricIds).Distinct()
            .Select(id => new JobAnalysisMetric(id, MetricLabel(node, id),
                SchemaMetrics(node).FirstOrDefault(metric => metric.Id == id)?.Unit, null))];
        // Metric ids the template's rules already use are offered too.
        named.AddRange(JobExportBuilder.AllRules(_template)
            .Select(pair => pair.Rule.MetricId)
            .Where(id => id.Length > 0 && id != "$value"
                         && named.All(existing => existing.Id != id))
            .Distinct()
            .Select(id => KnownMetric(node, id)));
        if (node.Kind == JobNodeKind.ImageAnalysis)
        {
            named.AddRange(_analysisMetrics.GetValueOrDefault(node.NodeId) ?? []);
            if (node.ImageSource == JobImageSource.Photo)
            {
                // Schema metrics are offered to an image step only when it takes a new image.
                named.AddRange(SchemaMetrics(node));
            }
            // First occurrence wins, so the order of precedence is own metrics, then rule metrics,
            // then analysis metrics, then schema metrics. A schema unit never replaces an entry
            // that was named earlier without one.
            return named.GroupBy(metric => metric.Id).Select(group => group.First()).ToList();
        }
        // Other steps add the schema metrics not named yet.
        return [.. named, .. SchemaMetrics(node).Where(metric => named.All(existing => existing.Id != metric.Id))];
    }

    // The metric a judgement defaults to when a rule is added: the steps' own metrics, then one
    // the template's rules use.
    private string DefaultMetricFor(JobNode? node)
    {
        if (_template == null)
        {
            return "";
        }
        // With no node, every non-group step in the template is considered.
        List<JobNode> trivial = node != null
            ? (node.Kind != JobNodeKind.Decision ? [node] : node.Children.Prepend(node)).ToList()
            : JobExportBuilder.Walk(_template.Nodes).Where(candidate => candidate.Kind != JobNodeKind.Group).ToList();
        // Empty ids and "$value" are skipped here, as in StepMetrics, because they name no real
        // metric.
        string? preferred = trivial.SelectMany(candidate => candidate.MetricIds).FirstOrDefault()
                            ?? JobExportBuilder.AllRules(_template).Select(pair => pair.Rule.MetricId)
                                .FirstOrDefault(id => id.Length > 0 && id != "$value");
        if (preferred != null)
        {
            return preferred;
        }
        // Next, the first metric an image step's analysis knows.
        JobNode? takeImage = trivial.FirstOrDefault(candidate => candidate.Kind == JobNodeKind.ImageAnalysis);
        JobAnalysisMetric? imageMetric = takeImage == null
            ? null : _analysisMetrics.GetValueOrDefault(takeImage.NodeId)?.FirstOrDefault();
        if (imageMetric != null)
        {
            return imageMetric.Id;
        }
        // Otherwise the step's device: its primary metric, when a step's schema offers it.
        string? deviceClass = trivial.Select(candidate => candidate.DeviceClass).FirstOrDefault(deviceClass => deviceClass != null)
                              ?? _template.DeviceClass;
        string? primary = JobDevices.PrimaryMetric(deviceClass);
        // The device's primary metric is returned only if some step's schema actually offers it.
        // Otherwise the result is "", meaning no default.
        return primary is { } preferredMetric && trivial.Any(candidate => SchemaMetrics(candidate)
            .Any(metric => metric.Id == preferredMetric)) ? preferredMetric : "";
    }

    // Every metric the template's steps offer, plus the template schema's, each once.
    private IReadOnlyList<JobAnalysisMetric> TemplateMetrics
    {
        get
        {
            if (_template != null)
            {
                IEnumerable<JobAnalysisMetric> all = JobExportBuilder.Walk(_template.Nodes)
                    .Where(node => node.Kind != JobNodeKind.Group)
                    .SelectMany(StepMetrics)
                    .Concat(SchemaMetrics(new JobNode { NodeId = "" }));
                return all.GroupBy(metric => metric.Id).Select(group => group.First()).ToList();
            }
            return new List<JobAnalysisMetric>();
        }
    }

    private async Task AddMetric(JobNode node, string metricId)
    {
        if (string.IsNullOrEmpty(metricId))
        {
            return;
        }
        if (metricId == "$custom")
        {
            string? id = await AlertService.ShowInput(L["Other metric id…"],
                L["The metric id as the instrument or the import reports it, e.g. Rt50."],
                new CorUI.Services.Alert.AlertInputOptions { ConfirmButton = L["Add"], CancelButton = L["Cancel"] });
            // A cancelled prompt or a blank entry both end up as an empty id.
            metricId = id?.Trim() ?? "";
            if (metricId.Length == 0)
            {
                // Nothing is added, but the view is re-rendered so the picker resets from
                // "$custom".
                StateHasChanged();
                return;
            }
        }
        // Adding the same id twice is a no-op, although Changed still fires.
        if (!node.MetricIds.Contains(metricId))
        {
            node.MetricIds.Add(metricId);
        }
        Changed();
    }

    // Changing a step's analysis refreshes the metrics it offers.
    private async Task ChangeAnalysis(JobNode node, Action change)
    {
        // The change is applied first, so the refresh reads the new RecipeId and AiModelId.
        change();
        await RefreshAnalysisMetrics(node);
        Changed();
    }

    private async Task RefreshAnalysisMetrics(JobNode node)
        => _analysisMetrics[node.NodeId] = await Analysis.KnownMetrics(node.RecipeId, node.AiModelId);

    // Run the node's analysis on a picked image as a preview: the metrics it found become
    // pickable and the resulting image is shown.
    private async Task TryAnalysis(JobNode node)
    {
        IReadOnlyList<string> picked = await FilePicker.PickFilesAsync(new CorUI.Services.FilePickerOptions
        {
            Title = L["Open image file"],
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.tif;*.tiff|All files|*.*"
        });
        if (picked.Count == 0)
        {
            return;
        }
        // The spinner is shown only once a file has actually been picked. The finally block clears
        // it even when analysis throws.
        _trying = true;
        _tryNodeId = node.NodeId;
        StateHasChanged();
        try
        {
            // Only the first picked file is used.
            byte[] bytes = await File.ReadAllBytesAsync(picked[0]);
            _tryResult = await Analysis.Analyse(bytes, node.RecipeId, node.AiModelId);
            // The analysed image is shown when the analysis returns one. Otherwise the picked
            // image is shown unchanged.
            _tryImage = ImageMime.DataUri(_tryResult.ResultImage ?? bytes);
            // Refreshing after a successful run makes the metrics just found pickable.
            await RefreshAnalysisMetrics(node);
        }
        catch (Exception e)
        {
            // A failure becomes a result carrying the message rather than propagating, and the
            // metrics are left unrefreshed.
            _tryResult = new JobImageAnalysisResult { Error = e.Message };
        }
        finally
        {
            _trying = false;
        }
    }

    private async Task PickIllustration(JobNode node)
    {
        IReadOnlyList<string> picked = await FilePicker.PickFilesAsync(new CorUI.Services.FilePickerOptions
        {
            Title = L["Add picture"],
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.webp|All files|*.*"
        });
        if (picked.Count == 0)
        {
            return;
        }
        // Only the first picked file is stored. Its MIME type is sniffed from the bytes rather
        // than taken from the extension.
        byte[] bytes = await File.ReadAllBytesAsync(picked[0]);
        node.ImageFileId = await PartService.StoreImage(bytes, ImageMime.Sniff(bytes));
        Changed();
    }
}
