using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

/// <summary>
/// A job template a user can start from, so the editor never opens on a blank page.
/// </summary>
public sealed record JobTemplateSample(string Id, string Title, string Description, string Icon, Func<JobTemplate> Create);
