using System.ComponentModel;

using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>
/// Lists the job templates of the open database — the assistant needs the identifiers and
/// the header fields to be able to start a job.
/// </summary>
[Intent("list_job_templates", "List job templates", Access = IntentAccess.Read, History = IntentHistory.None)]
[Description("Lists the open database's job templates: their identifier, header fields and steps. Needed to start jobs and to judge what a job's steps will ask for.")]
public sealed record ListJobTemplates : IIntent;

/// <summary>
/// Lists job templates together with their steps, resolving library references against the
/// open database's measurement library.
/// </summary>
public sealed class ListJobTemplatesHandler : IntentHandler<ListJobTemplates>
{
    private readonly IJobService _jobs;
    private readonly IPartService _parts;

    /// <summary>
    /// Creates the handler.
    /// </summary>
    public ListJobTemplatesHandler(IJobService jobs, IPartService parts)
    {
        _jobs = jobs;
        _parts = parts;
    }

    /// <inheritdoc />
    protected override async Task RunAsync(ListJobTemplates intent, IntentContext context)
    {
        // The library is loaded once and materialized so every template's steps resolve against
        // the same list instead of querying per template.
        var library = (await _parts.GetParts()).ToList();
        // Templates are sorted by name so the assistant sees a stable order; the kind enum is sent
        // as text and choices pass through as stored.
        context.Output["templates"] = (await _jobs.GetTemplates())
            .OrderBy(template => template.Name)
            .Select(template => new
            {
                identifier = template.Identifier,
                name = template.Name,
                version = template.Version,
                description = template.Description,
                headerFields = template.HeaderFields.Select(field => new
                {
                    id = field.FieldId,
                    label = field.Label,
                    kind = field.Kind.ToString(),
                    required = field.Required,
                    choices = field.Choices
                }),
                steps = JobLookup.Steps(template, library)
            })
            .ToList();
    }
}
