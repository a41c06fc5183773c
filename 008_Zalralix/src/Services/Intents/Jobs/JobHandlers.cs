/*
 * Intent handlers that read, create and replace job templates. Create and update both pass the
 * definition through JobTemplateIntake.Read, which parses the JSON against the part library and
 * validates it against the known image-analysis recipes and AI models. The check phase turns any
 * problems into one unmet prerequisite, and the run phase reads the JSON a second time and ignores
 * the problem list. Existing templates are located through JobLookup.Template, both when checking
 * and again when running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Zalralix;
using Zalralix.Services.Intents;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>Returns one job template in full.</summary>
public sealed class GetJobTemplateHandler : IntentHandler<GetJobTemplate>
{
    private readonly IJobService jobs;

    public GetJobTemplateHandler(IJobService jobs) => this.jobs = jobs;

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(GetJobTemplate intent, IntentContext context)
    {
        // The lookup is repeated in RunAsync rather than passed on, so the run uses whatever
        // exists at that moment.
        var template = await JobLookup.Template(jobs, intent.Template);
        return [template == null ? Prerequisite.Unmet("template", $"There is no job template '{intent.Template}'.") : Prerequisite.Met("template")];
    }

    protected override async Task RunAsync(GetJobTemplate intent, IntentContext context)
    {
        var template = await JobLookup.Template(jobs, intent.Template);
        // The template is serialized, parsed back into a JsonDocument and its root cloned. The
        // clone is an element that no longer depends on that document, so the output holds
        // structured JSON rather than a string.
        context.Output["template"] = JsonDocument.Parse(JobTemplateJson.Serialize(template)).RootElement.Clone();
    }
}

/// <summary>Creates a job template from JSON the chat wrote.</summary>
[Intent("create_job_template", "Create a job template", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description(
    "Creates a job template from JSON. Shape: { \"name\", \"description\", \"deviceClass\" (e.g. glossmeter), \"headerFields\": [{ \"label\", \"kind\": Text|Number|Date|Choice, \"required\", \"choices\" }],\r\n" +
    "\"rules\": [criterion], \"steps\": [step] }. A step: { \"kind\": Series|Group|Instruction|ImageAnalysis, \"name\", \"instructions\", \"optional\", \"photoRequired\", \"deviceClass\",\r\n" +
    "\"metrics\": [metric ids], \"minCount\", \"maxCount\" (Series), \"part\" (Group: part name), \"repeatCount\", \"check\": None|Confirm|YesNo|Text|Number|Choice, \"choices\", \"expectedValue\",\r\n" +
    "\"recipeId\", \"aiModelId\", \"imageSource\": Photo|Device, \"rules\": [criterion] }. A criterion: { \"metric\", \"statistic\": Each|Mean|Median|Min|Max|StdDev|Range|Count|ShareBelow|ShareAbove,\r\n" +
    "\"lower\", \"upper\", \"warningLower\", \"warningUpper\", \"threshold\", \"scaleField\" (header label; limits become relative to it), \"minReadings\", \"name\" }. Ids are generated.\r\n" +
    "Returns the template id, or the problems to fix.")]
public sealed record CreateJobTemplate(
    [property: Description("The template as JSON, see the description.")] string Definition) : IIntent;

public sealed class CreateJobTemplateHandler : IntentHandler<CreateJobTemplate>
{
    private readonly IJobService jobs;
    private readonly IPartService parts;
    private readonly IJobImageAnalysisService analysis;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<Global> localizer;

    public CreateJobTemplateHandler(IJobService jobs, IPartService parts, IJobImageAnalysisService analysis, Microsoft.Extensions.Localization.IStringLocalizer<Global> localizer)
    {
        this.jobs = jobs;
        this.parts = parts;
        this.analysis = analysis;
        this.localizer = localizer;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(CreateJobTemplate intent, IntentContext context)
    {
        var (_, problems) = await JobTemplateIntake.Read(intent.Definition, parts, analysis, localizer);
        // Every validation message is joined with spaces into a single unmet "template"
        // prerequisite.
        return [problems.Count > 0 ? Prerequisite.Unmet("template", string.Join(" ", problems)) : Prerequisite.Met("template")];
    }

    protected override async Task RunAsync(CreateJobTemplate intent, IntentContext context)
    {
        // This relies on CheckAsync having reported no problems first, because the problem list is
        // discarded here.
        var (template, _) = await JobTemplateIntake.Read(intent.Definition, parts, analysis, localizer);
        context.Step($"create template '{template.Name}'");
        var saved = await jobs.CreateTemplate(template);
        // The id and version come from the object CreateTemplate returns, not from the parsed
        // template.
        context.Output["templateId"] = saved.Identifier;
        context.Output["version"] = saved.Version;
    }
}

/// <summary>Replaces an existing job template.</summary>
[Intent("update_job_template", "Change a job template", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Replaces a job template with the given JSON (same shape as create_job_template) and saves it as a new version; running jobs keep the version they started with.")]
public sealed record UpdateJobTemplate(
    [property: Description("Template id or exact name.")] string Template,
    [property: Description("The whole template as JSON.")] string Definition) : IIntent;

public sealed class UpdateJobTemplateHandler : IntentHandler<UpdateJobTemplate>
{
    private readonly IJobService jobs;
    private readonly IPartService parts;
    private readonly IJobImageAnalysisService analysis;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<Global> localizer;

    public UpdateJobTemplateHandler(IJobService jobs, IPartService parts, IJobImageAnalysisService analysis, Microsoft.Extensions.Localization.IStringLocalizer<Global> localizer)
    {
        this.jobs = jobs;
        this.parts = parts;
        this.analysis = analysis;
        this.localizer = localizer;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(UpdateJobTemplate intent, IntentContext context)
    {
        // Existence is checked before the JSON is read, so an unknown template is reported under
        // "template" and never under "json".
        if (await JobLookup.Template(jobs, intent.Template) is null)
        {
            return [Prerequisite.Unmet("template", $"There is no job template '{intent.Template}'.")];
        }
        var (_, problems) = await JobTemplateIntake.Read(intent.Definition, parts, analysis, localizer);
        return [problems.Count > 0 ? Prerequisite.Unmet("json", string.Join(" ", problems)) : Prerequisite.Met("template")];
    }

    protected override async Task RunAsync(UpdateJobTemplate intent, IntentContext context)
    {
        var existing = await JobLookup.Template(jobs, intent.Template);
        var (template, _) = await JobTemplateIntake.Read(intent.Definition, parts, analysis, localizer);
        // Giving the parsed template the stored id and current version makes UpdateTemplate
        // address the existing template. The output version is read from this object after
        // UpdateTemplate returns.
        template.Identifier = existing.Identifier;
        template.Version = existing.Version;
        context.Step($"update template '{existing.Name}'");
        await jobs.UpdateTemplate(template);
        context.Output["templateId"] = template.Identifier;
        context.Output["version"] = template.Version;
    }
}

/// <summary>
/// Shared by the create and update handlers so both parse and validate a definition in the same
/// way.
/// </summary>
internal static class JobTemplateIntake
{
    /// <summary>Reads `create_job_template`/`update_job_template`'s JSON into a template and names what the validator won't accept.</summary>
    public static async Task<(JobTemplate Template, List<string> Problems)> Read(
        string json, IPartService parts, IJobImageAnalysisService analysis,
        Microsoft.Extensions.Localization.IStringLocalizer localizer)
    {
        // The part library is loaded once and used twice, by the parser and by the validator.
        var library = (await parts.GetParts()).ToList();

        JobTemplate template;
        try
        {
            template = JobTemplateJson.Parse(json, library);
        }
        catch (JsonException exception)
        {
            // Only a JsonException is caught. Its message becomes the single problem, and the
            // template is returned as null.
            return (null, [exception.Message]);
        }

        // Only the ids of recipes and AI models are given to the validator.
        var recipes = (await analysis.GetRecipes()).Select(recipe => recipe.Id).ToList();
        var aiModels = (await analysis.GetAiModels()).Select(model => model.Id).ToList();
        // Only blocking issues are collected. Distinct drops repeated texts, so two steps failing
        // with the same message yield one entry.
        var problems = new JobTemplateValidator(localizer, library, recipes, aiModels)
            .Blocking(template)
            .Select(issue => issue.Text)
            .Distinct()
            .ToList();

        // The parsed template is returned even when problems exist, and callers decide whether to
        // use it.
        return (template, problems);
    }
}
