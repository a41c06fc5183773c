/*
 * Deletes one file of a registered step project and then reports on the project. CheckAsync
 * resolves the project-relative path and also requires the file to exist, so a missing file gets
 * its own message. RunAsync calls WriteFromOutside with null content in place of new text, then
 * calls Report for the project folder.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("delete_image_lab_step_file", "Delete a file of an Image Lab step project",
        Access = IntentAccess.Write, Needs = IntentSpecialRight.Code)]
[Description("Deletes a source file (.cs), step.json, project.json or Markdown file of a registered step project for good, then compiles the project and returns its errors. Needs the key's right 'Code'.")]
public sealed record DeleteImageLabStepFile(
    [property: Description("The project (its path or name).")] string Project,
    [property: Description("Path of the file relative to the project folder.")] string File) : IIntent;

public sealed class DeleteImageLabStepFileHandler(StepProjectService projects) : IntentHandler<DeleteImageLabStepFile>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(DeleteImageLabStepFile intent, IntentContext context)
    {
        await projects.Initialize();
        (string filePath, string? problem) = StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File, allowMissingFile: true);
        // A problem reported by Resolve takes precedence over the existence message, so only one
        // prerequisite is returned.
        return problem == null && File.Exists(filePath)
            ? []
            : [problem == null ? Prerequisite.Unmet("file", $"There is no file '{intent.File}' in the project.")
                               : Prerequisite.Unmet("file", problem)];
    }

    protected override async Task RunAsync(DeleteImageLabStepFile intent, IntentContext context)
    {
        // RunAsync repeats none of the checks and uses Find's result without a null test.
        LoadedStepProject project = StepProjectIntentSupport.Find(projects, intent.Project);
        string filePath = StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File, allowMissingFile: true).FilePath;
        context.Step($"delete {intent.File} in {project.Name}");
        await projects.WriteFromOutside(project.Path, filePath, null, StepProjectIntentSupport.Writer(context));
        StepProjectIntentSupport.Report(projects, project.Path, context);
        context.Output["deleted"] = intent.File;
    }
}
