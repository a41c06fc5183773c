/*
 * Returns the text of a file in a registered step project, capped in length. CheckAsync resolves
 * the path without allowMissingFile and also tests File.Exists. RunAsync reads the whole file and
 * cuts the returned text to the first MaxCharacters characters. When it cuts, it adds a truncated
 * note that gives the real length.
 */
using System.ComponentModel;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("read_image_lab_step_file", "Read a file of an Image Lab step project", Access = IntentAccess.Read)]
[Description("Returns the text of a file in a registered step project, e.g. a step's C# source, its step.json or the AGENTS.md with the step API.")]
public sealed record ReadImageLabStepFile(
    [property: Description("The project (its path or name, list_image_lab_step_projects).")] string Project,
    [property: Description("Path of the file relative to the project folder, e.g. \"inclusion-count/InclusionCount.cs\".")] string File) : IIntent;

public sealed class ReadImageLabStepFileHandler(StepProjectService projects) : IntentHandler<ReadImageLabStepFile>
{
    /// <summary>
    /// The cap counts characters of the decoded text, not bytes; for example, a 500,000-character
    /// file returns its first 400,000 characters plus the truncated note.
    /// </summary>
    private const int MaxCharacters = 400_000;

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ReadImageLabStepFile intent, IntentContext context)
    {
        await projects.Initialize();
        (string filePath, string? problem) = StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File);
        return problem == null && File.Exists(filePath)
            ? []
            : [problem == null ? Prerequisite.Unmet("file", $"There is no file '{intent.File}' in the project.")
                               : Prerequisite.Unmet("file", problem)];
    }

    protected override async Task RunAsync(ReadImageLabStepFile intent, IntentContext context)
    {
        // The path is resolved again instead of being carried over from CheckAsync, and the read
        // honours the context's cancellation token.
        string content = await System.IO.File.ReadAllTextAsync(StepProjectIntentSupport.Resolve(projects, intent.Project, intent.File).FilePath, context.CancellationToken);
        context.Output["file"] = intent.File;
        context.Output["content"] = content.Length > MaxCharacters ? content[..MaxCharacters] : content;
        if (content.Length > MaxCharacters)
            context.Output["truncated"] = $"The file has {content.Length} characters; the first {MaxCharacters} are returned.";
    }
}
