using System.ComponentModel;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Lists the templates of the open database; the model names none.
/// </summary>
[Intent("list_job_templates", "List job templates", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Lists the job templates of the open database with their steps and the header fields a job asks for at start.")]
public sealed record ListJobTemplates : IIntent;
