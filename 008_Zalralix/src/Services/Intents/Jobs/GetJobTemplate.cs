using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>Returns a job template as authored JSON.</summary>
[Intent("get_job_template", "Show a job template",
    Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Returns a job template as JSON (header fields, steps, criteria) - the shape create_job_template and update_job_template accept.")]
public sealed record GetJobTemplate(
    [property: Description("Template id or exact name (list_job_templates).")] string Template) : IIntent;
