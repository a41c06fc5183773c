/*
 * Holds the template designer's injected localizer, its 1100×760 size and the lists it works from:
 * parts, device schemas, reference choices, recipes, models and device classes, plus analysis
 * metrics keyed by string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.Schemas;
using CorUI.Controls;
using System.Text.Json;
using Zalralix.Components.Jobs;

namespace Zalralix.Pages;

public partial class TemplateDesigner
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    public override int Width { get; set; } = 1100;
    public override int Height { get; set; } = 760;

    private List<Part> _parts = new();
    private List<DeviceSchema> _schemas = new();
    private List<JobAnalysisChoice> _referenceChoices = new();
    /// <summary>
    /// Recipes and models start as empty read-only arrays rather than null, so they can be
    /// enumerated before anything is loaded.
    /// </summary>
    private IReadOnlyList<JobAnalysisChoice> _recipes = Array.Empty<JobAnalysisChoice>();
    private IReadOnlyList<JobAnalysisChoice> _models = Array.Empty<JobAnalysisChoice>();
    private List<JobAnalysisChoice> _deviceClasses = new();

    private readonly Dictionary<string, IReadOnlyList<JobAnalysisMetric>> _analysisMetrics = new();

    /// <summary>
    /// A node is selected when its NodeId equals _selected, compared with ==.
    /// </summary>
    private bool IsSelected(JobNode node) => node.NodeId == _selected;
}
