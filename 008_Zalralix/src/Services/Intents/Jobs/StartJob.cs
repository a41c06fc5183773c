using System.ComponentModel;

using Zalralix.Porters;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Starts a job from a template.
/// </summary>
[Intent("start_job", "Start a job", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Starts a job from a template. Header values are keyed by field id or label. Opens the job window unless showWindow is false; missing required header fields are then asked for in the window.")]
public sealed record StartJob(
    [property: Description("Template id or exact name (list_job_templates).")] string Template,
    [property: Description("Name of the job; default: template name and time.")] string Name = null,
    [property: Description("Header field values, keyed by field id or label.")] Dictionary<string, string> Header = null,
    [property: Description("Optional table (bundle) id the readings go into; default: a new table named after the job.")] string BundleId = null,
    [property: Description("Show the job window (default true).")] bool ShowWindow = true) : IIntent;
