/*
 * Scaffolds a new Image Lab step package in a folder and registers that folder as a step project.
 * CheckAsync initializes the project service. It then rejects a blank title, a folder path that is
 * not fully qualified, or a path that names an existing file. RunAsync creates the folder,
 * scaffolds the package and registers the project for review. It then writes the project, package
 * path, sorted file list, step file and approval state to the context output, with each path
 * relative to the project folder.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("create_image_lab_step_project", "Create an Image Lab step project",
        Access = IntentAccess.Write, Needs = IntentSpecialRight.Code)]
[Description("Creates a step package with a working example step (step.json, a C# step class, a .csproj for IDEs, AGENTS.md with the full step API) and registers its project folder in the Image Lab. Read AGENTS.md of the package before writing steps. The code runs only after the user allowed it in Zalralix; until then it is compiled to report errors. Needs the key's right 'Code'.")]
public sealed record CreateImageLabStepProject(
    [property: Description("Title of the first step, e.g. \"Inclusion count\"; also names the package folder.")]
    string Title,
    [property: Description("Absolute path of the project folder, e.g. C:\\Steps\\Brivovo; created when missing. A registered project gets one more package.")]
    string Folder) : IIntent;

public sealed class CreateImageLabStepProjectHandler(StepProjectService projects, StepProjectScaffolder scaffolder)
    : IntentHandler<CreateImageLabStepProject>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(CreateImageLabStepProject intent, IntentContext context)
    {
        await projects.Initialize();
        if (string.IsNullOrWhiteSpace(intent.Title))
            return [Prerequisite.Unmet("title", "Give the step a title.")];
        if (string.IsNullOrWhiteSpace(intent.Folder) || !Path.IsPathFullyQualified(intent.Folder))
            return [Prerequisite.Unmet("folder", $"folder must be an absolute path, e.g. C:\\Steps\\Brivovo; '{intent.Folder}' is not.")];
        // Folder normalizes the path with Path.GetFullPath, so this check and RunAsync see the
        // same absolute form; for example, C:\Steps\..\Steps\Brivovo becomes C:\Steps\Brivovo.
        if (File.Exists(Folder(intent)))
            return [Prerequisite.Unmet("folder", $"'{Folder(intent)}' is a file, not a folder.")];
        return [];
    }

    protected override async Task RunAsync(CreateImageLabStepProject intent, IntentContext context)
    {
        string folder = Folder(intent);
        // CreateDirectory does nothing when the folder already exists, so a folder that is already
        // in use simply receives another package.
        Directory.CreateDirectory(folder);
        context.Step($"scaffold '{intent.Title}' in {folder}");
        // The title is trimmed only here; the check accepted it because it was not empty or
        // whitespace-only.
        StepProjectScaffolder.ScaffoldResult created = scaffolder.Create(folder, intent.Title.Trim(), Environment.UserName);
        await projects.AddProjectForReview(folder, StepProjectIntentSupport.Writer(context));

        // Find may return null, and in that case the approval output is set to null instead of
        // failing.
        LoadedStepProject? project = StepProjectIntentSupport.Find(projects, folder);
        context.Output["project"] = folder;
        context.Output["package"] = StepProjectIntentSupport.Relative(folder, created.PackagePath);
        // The package's files are made relative to the project folder and sorted ordinally, so the
        // output does not depend on the order in which the directory is enumerated.
        context.Output["files"] = Directory.EnumerateFiles(created.PackagePath)
                                           .Select(file => StepProjectIntentSupport.Relative(folder, file))
                                           .Order(StringComparer.Ordinal).ToList();
        context.Output["stepFile"] = StepProjectIntentSupport.Relative(folder, created.StepFile);
        context.Output["approval"] = project == null ? null : StepProjectIntentSupport.Approval(projects, project);
    }

    private static string Folder(CreateImageLabStepProject intent) => Path.GetFullPath(intent.Folder);
}
