/*
 * Checks a job template for problems and reports each as an issue that is either blocking or a
 * warning. Create loads the part library, recipe ids and AI model ids once, and the validator
 * keeps that snapshot for every later check. All lazily joins the header issues from Template with
 * the issues from Node for each entry of template.Nodes, and Blocking filters that sequence.
 * Template and Node both pass their acceptance rules to Rules, so a rule is checked the same way
 * in the header as in a step.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;
using Microsoft.Extensions.Localization;

namespace Zalralix.Services.Jobs;

/// <summary>
/// One problem on a job template: in the header, or in a step (NodeId set).
/// </summary>
public sealed record JobTemplateIssue(string Text, bool Blocking, string? NodeId);

/// <summary>
/// Checks a job template against the part library and the installed recipes
/// and AI models: an empty step or an acceptance rule that could never pass is
/// reported as an issue, blocking or as a warning.
/// </summary>
public sealed class JobTemplateValidator
{
    /// <summary>
    /// Snapshot taken at construction; parts, recipes or models added afterwards are not seen until
    /// a new validator is built.
    /// </summary>
    private IStringLocalizer localizer;
    private IReadOnlyCollection<Part> parts;
    private IReadOnlyCollection<string> recipeIds;
    private IReadOnlyCollection<string> aiModelIds;

    public JobTemplateValidator(
        IStringLocalizer localizer,
        IReadOnlyCollection<Part> parts,
        IReadOnlyCollection<string> recipeIds,
        IReadOnlyCollection<string> aiModelIds)
    {
        this.localizer = localizer;
        this.parts = parts;
        this.recipeIds = recipeIds;
        this.aiModelIds = aiModelIds;
    }

    /// <summary>
    /// The three lists are materialized with ToList, so later checks search memory and do not call
    /// the services again.
    /// </summary>
    public static async Task<JobTemplateValidator> Create(IStringLocalizer localizer, IPartService parts, IJobImageAnalysisService analysis)
    {
        var library = (await parts.GetParts()).ToList();
        var recipes = (await analysis.GetRecipes()).Select(recipe => recipe.Id).ToList();
        var models = (await analysis.GetAiModels()).Select(model => model.Id).ToList();
        return new JobTemplateValidator(localizer, library, recipes, models);
    }

    /// <summary>
    /// Header issues come first, then node issues in list order; because the sequence is lazy, each
    /// enumeration runs every check again.
    /// </summary>
    public IEnumerable<JobTemplateIssue> All(JobTemplate template) =>
        Template(template).Concat(template.Nodes.SelectMany(node => Node(template, node)));

    /// <summary>
    /// The problems that keep the template from being run; warnings stay out
    /// of this list.
    /// </summary>
    public IEnumerable<JobTemplateIssue> Blocking(JobTemplate template) => All(template).Where(issue => issue.Blocking);

    /// <summary>
    /// Header issues carry a null NodeId, since Issue is called without a node.
    /// </summary>
    public IEnumerable<JobTemplateIssue> Template(JobTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Name))
        {
            yield return Issue(this.localizer["The template needs a name."]);
        }
        if (template.Nodes.Count == 0)
        {
            yield return Issue(this.localizer["Add at least one step."]);
        }
        // One issue is yielded per unlabeled field, so two unlabeled fields give two identical
        // messages.
        foreach (var field in template.HeaderFields.Where(field => string.IsNullOrWhiteSpace(field.Label)))
        {
            yield return Issue(this.localizer["A header field has no label."]);
        }
        // A choice field that is also unlabeled produces both this issue and the label issue.
        foreach (var field in template.HeaderFields.Where(field => field.Kind == JobFieldKind.Choice && field.Choices.Count == 0))
        {
            yield return Issue(this.localizer["The choice field \"{0}\" has no choices.", field.Label]);
        }
        foreach (var issue in Rules(template, template.Rules, null))
        {
            yield return issue;
        }
    }

    public IEnumerable<JobTemplateIssue> Node(JobTemplate template, JobNode node)
    {
        // A PartId that is absent from the library snapshot also leaves part null; only the Group
        // case uses it.
        var part = node.PartId == null ? null : this.parts.FirstOrDefault(candidate => candidate.Identifier == node.PartId);
        switch (node.Kind)
        {
            case JobNodeKind.Group:
                // The child count is only checked once the part is found, so a group with no part
                // and no children reports just the missing part.
                if (part == null)
                {
                    yield return Issue(this.localizer["Choose the part to measure."], node);
                }
                else if (node.Children.Count == 0)
                {
                    yield return Issue(this.localizer["The part has no measuring points. Place them in the part editor."], node);
                }
                break;
            case JobNodeKind.Series:
                // MaxCount 2 with MinCount 3 is blocking; the else-if means reversed bounds
                // suppress the open-ended warning below.
                if (node.MaxCount is { } max && max < node.MinCount)
                {
                    yield return Issue(this.localizer["\"At most\" is smaller than \"at least\"."], node);
                }
                else if (node.MinCount == 0 && node.MaxCount == null)
                {
                    yield return Issue(this.localizer["Without a minimum the operator finishes the series by hand."], node, blocking: false);
                }
                break;
            case JobNodeKind.Instruction:
                if (node.Check == JobCheckKind.Choice && node.Choices.Count == 0)
                {
                    yield return Issue(this.localizer["Add the choices the operator picks from."], node);
                }
                else if (node.Check == JobCheckKind.None && string.IsNullOrWhiteSpace(node.Instructions) && node.ImageFileId == null)
                {
                    yield return Issue(this.localizer["A read-only step should have an instruction text or a picture."], node, blocking: false);
                }
                break;
            case JobNodeKind.ImageAnalysis:
                // The recipe is checked before the model; if both are set and the recipe is
                // unknown, the model is not checked.
                if (node.RecipeId == null && node.AiModelId == null)
                {
                    yield return Issue(this.localizer["Choose an Image Lab recipe or an AI Lab model; until then the step only keeps the photo."], node, blocking: false);
                }
                else if (node.RecipeId != null && !this.recipeIds.Contains(node.RecipeId))
                {
                    yield return Issue(this.localizer["The chosen recipe is not in this installation."], node);
                }
                else if (node.AiModelId != null && !this.aiModelIds.Contains(node.AiModelId))
                {
                    yield return Issue(this.localizer["The chosen AI model is not in this database."], node);
                }
                break;
        }
        // Rules are checked for every node kind, including kinds the switch does not handle.
        foreach (var issue in Rules(template, node.Rules, node))
        {
            yield return issue;
        }
    }

    private IEnumerable<JobTemplateIssue> Rules(JobTemplate template, IEnumerable<AcceptanceRule> rules, JobNode? node)
    {
        foreach (var rule in rules)
        {
            // ImageLabPass rules are the only statistic allowed without a metric.
            if (rule.Statistic != RuleStatistic.ImageLabPass && string.IsNullOrWhiteSpace(rule.MetricId))
            {
                yield return Issue(this.localizer["A criterion has no metric."], node);
            }
            if (rule.Statistic is RuleStatistic.ShareBelow or RuleStatistic.ShareAbove && rule.Threshold == null)
            {
                yield return Issue(this.localizer["A share criterion needs a threshold."], node);
            }
            // Only flagged when both limits are set; Lower 5 and Upper 3 is an issue, while equal
            // limits pass.
            if (rule.Lower is { } lower && rule.Upper is { } upper && lower > upper)
            {
                yield return Issue(this.localizer["A criterion's lower limit is above its upper limit."], node);
            }
            // All is true when no header field both has this id and is a Number field, so a
            // missing field and a field of another kind both raise the issue.
            if (rule.ScaleFieldId != null && template.HeaderFields.All(field => field.FieldId != rule.ScaleFieldId || field.Kind != JobFieldKind.Number))
            {
                yield return Issue(this.localizer["A criterion is relative to a header field that is no longer a number field."], node);
            }
        }
    }

    /// <summary>
    /// Issues block unless the caller passes blocking: false.
    /// </summary>
    private static JobTemplateIssue Issue(string text, JobNode? node = null, bool blocking = true) => new(text, blocking, node?.NodeId);
}
