/*
 * Creates or replaces a file in a registered step project and then reports on the project.
 * CheckAsync resolves the path with allowMissingFile, so new files are accepted, and requires
 * Content to be non-null; an empty string passes. RunAsync records whether the file existed
 * beforehand and hands the content to WriteFromOutside. It then calls Report and outputs the file
 * path and whether the file was created.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("write_image_lab_step_file", "Write a file of an Image Lab step project",
        Access = IntentAccess.Write, Needs = IntentSpecialRight.Code)]
[Description("Creates or replaces a source file (.cs), step.json, project.json or a Markdown file in a registered step project, then compiles the project and returns its errors. A new folder with a step.json becomes a new package. The changed code runs only after the user allowed it in Zalralix; write until it compiles without errors, then ask the user to allow it. Needs the key's right 'Code'.")]
public sealed record WriteImageLabStepFile(
    [property: Description("The project (its path or name, list_image_lab_step_projects).")] string Project,
    [property: Description("Path of the file relative to the project folder, e.g. \"inclusion-count/InclusionCount.cs\".")] string File,
    [property: Description("The complete new content of the file.")] string Content) : IIntent;

public sealed class WriteImageLabStepFileHandler(StepProjectService projects) : IntentHandler<WriteImageLabStepFile>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(WriteImageLabStepFile intent, IntentContext context)
    {
        await projects.Initialize();
        (string _, string? problem) = StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File, allowMissingFile: true);
        // A resolve problem takes precedence over missing content, so at most one prerequisite is
        // reported at a time.
        return problem == null && intent.Content != null
            ? []
            : [problem == null ? Prerequisite.Unmet("content", "Give the file's content.")
                               : Prerequisite.Unmet("file", problem)];
    }

    protected override async Task RunAsync(WriteImageLabStepFile intent, IntentContext context)
    {
        LoadedStepProject project = StepProjectIntentSupport.Find(projects, intent.Project);
        string filePath = StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File, allowMissingFile: true).FilePath;
        // Existence has to be read before the write, because afterwards the file exists either
        // way; created is true only when the file was absent at this point.
        bool existed = File.Exists(filePath);
        context.Step($"write {intent.File} in {project.Name}");
        await projects.WriteFromOutside(project.Path, filePath, intent.Content, StepProjectIntentSupport.Writer(context));
        StepProjectIntentSupport.Report(projects, project.Path, context);
        context.Output["file"] = intent.File;
        context.Output["created"] = !existed;
    }
}
