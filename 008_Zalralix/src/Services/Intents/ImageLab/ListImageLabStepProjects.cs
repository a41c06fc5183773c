using System.ComponentModel;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Lists the Image Lab step projects the host has registered: the C# that makes custom Image Lab steps,
/// its packages, files and steps, whether those steps compiled or were reverted, and whether the code
/// waits for the user's approval before it is run. Read-only.
/// </summary>
/// <param name="Project">
/// Only this project (its path or name). Without it every registered project.
/// </param>
[Intent("list_image_lab_step_projects", "List Image Lab step projects", Access = IntentAccess.Read)]
[Description("Lists the registered Image Lab step projects (folders of C# steps): their packages, files, steps with type ids, compile errors and warnings, and whether their code waits for the user's approval. Code that waits is compiled to report errors but not run.")]
public sealed record ListImageLabStepProjects(
    [property: Description("Only this project (its path or name).")] string? Project = null) : IIntent;

/// <summary>
/// Lists the step projects; the service is initialized before any lookup, so the check sees the
/// registered projects.
/// </summary>
public sealed class ListImageLabStepProjectsHandler(StepProjectService projects) : IntentHandler<ListImageLabStepProjects>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ListImageLabStepProjects intent, IntentContext context)
    {
        await projects.Initialize();
        // A named project that cannot be found fails the check with the message from NotFound,
        // never with an empty list.
        return intent.Project is not null && StepProjectIntentSupport.Find(projects, intent.Project) is null
            ? [Prerequisite.Unmet("project", StepProjectIntentSupport.NotFound(projects, intent.Project))]
            : [];
    }

    protected override Task RunAsync(ListImageLabStepProjects intent, IntentContext context)
    {
        // The project is found once per listed project and compared by reference, so the filter
        // keeps only the instance that Find returns.
        context.Output["projects"] = projects.Projects
            .Where(project => intent.Project is null || project == StepProjectIntentSupport.Find(projects, intent.Project))
            .Select(project => StepProjectIntentSupport.Describe(projects, project))
            .ToList();
        return Task.CompletedTask;
    }
}
