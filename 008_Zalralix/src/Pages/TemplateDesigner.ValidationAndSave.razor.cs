/*
 * Checks the template being designed for blocking issues, then saves it and can open the run
 * setup. Validation issues come from a validator built from the current parts, recipe ids and
 * model ids. They are collected per node and for the template itself, and any blocking issue stops
 * the save. The static helpers turn loosely typed input values into trimmed strings, integers or
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Jobs;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

public partial class TemplateDesigner : ZalralixWindow
{
    /// <summary>
    /// A new validator is built on each access, so it always sees the current parts, recipes and
    /// models.
    /// </summary>
    private JobTemplateValidator Validator => new(L, _parts, _recipes.Select(recipe => recipe.Id).ToList(), _models.Select(model => model.Id).ToList());

    /// <summary>
    /// The issues belonging to one node of the tree (the template level when <paramref name="node"/> is
    /// <c>null</c>).
    /// </summary>
    private IEnumerable<IssueList.Issue> IssuesOf(JobNode node)
    {
        if (_template == null)
            return [];
        var issues = node == null ? Validator.Template(_template) : Validator.Node(_template, node);
        return issues.Select(issue => new IssueList.Issue(issue.Text, issue.Blocking));
    }

    /// <summary>
    /// Needs a non-null _template, because its Nodes are read directly.
    /// </summary>
    private List<IssueList.Issue> BlockingIssues() =>
        IssuesOf(null).Concat(_template.Nodes.SelectMany(IssuesOf)).Where(issue => issue.Blocking).ToList();

    /// <summary>Saves as a new version; returns whether it succeeded.</summary>
    private async Task<bool> Save()
    {
        if (_template == null)
            return false;
        var blocking = BlockingIssues();
        if (blocking.Count > 0)
        {
            // Blocking issues are listed as bullets, and identical texts are shown once.
            await AlertService.ShowError(L["The template cannot be saved yet"], string.Join("\n", blocking.Select(issue => "• " + issue.Text).Distinct()));
            // Selects the template level (null) if it has a blocking issue; otherwise it selects
            // the first node that has one.
            Select(IssuesOf(null).Any(issue => issue.Blocking) ? null : _template.Nodes.FirstOrDefault(node => IssuesOf(node).Any(issue => issue.Blocking))?.NodeId);
            return false;
        }

        _saving = true;
        try
        {
            // Name and header labels are trimmed only once validation has passed.
            _template.Name = _template.Name.Trim();
            foreach (var field in _template.HeaderFields)
                field.Label = field.Label.Trim();

            if (_isNew)
            {
                var created = await JobService.CreateTemplate(_template);
                // The identifier and version come from the created record, and clearing _isNew
                // sends later saves through UpdateTemplate.
                _template.Identifier = created.Identifier;
                _template.Version = created.Version;
                _isNew = false;
            }
            else
            {
                await JobService.UpdateTemplate(_template); // a new version of the same series
            }
            TemplateId = _template.Identifier;
            _dirty = false;
            _savedMessage = L["Saved as version {0}", _template.Version];
            Title = L["Edit template"];
            return true;
        }
        catch (Exception e)
        {
            await AlertService.ShowError(L["Not possible"], e.Message);
            return false;
        }
        finally
        {
            // Runs on success, on failure and on error, so the saving flag never stays set and the
            // view re-renders.
            _saving = false;
            StateHasChanged();
        }
    }

    private async Task SaveAndStart()
    {
        // Setup opens only after a successful save that left an identifier.
        if (!await Save() || _template?.Identifier == null)
            return;
        await JobRunner.OpenSetup(_template.Identifier);
    }

    /// <summary>
    /// Returns null for null or whitespace; "  a " becomes "a".
    /// </summary>
    private static string Blank(object value) =>
        string.IsNullOrWhiteSpace(value?.ToString()) ? null : value.ToString().Trim();

    /// <summary>
    /// "12" gives 12; null or "x" gives null.
    /// </summary>
    private static int? Int(object value) => int.TryParse(value?.ToString(), out var parsed) ? parsed : null;

    /// <summary>
    /// "a, b;a\nc" gives [a, b, c], and null gives an empty list.
    /// </summary>
    private static List<string> SplitList(object value) => (value?.ToString() ?? "")
        .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct().ToList();
}
