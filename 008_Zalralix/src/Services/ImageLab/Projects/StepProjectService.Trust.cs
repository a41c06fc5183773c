using Zalralix.Services.CodeTrust;

namespace Zalralix.Services.ImageLab.Projects;

// Code trust: a project's code is compiled to report errors, and waits for the user to allow it while any of
// its files differs from what the user last allowed.
public sealed partial class StepProjectService
{
    private CodeApprovals? _approvals;
    private readonly Dictionary<string, string> _writers = new(StringComparer.OrdinalIgnoreCase);

    private CodeApprovals Approvals => _approvals ??= new CodeApprovals(store.ApprovalsPath);

    /// <summary>Raised when what waits for the user's approval changed.</summary>
    public event Action? ReviewsChanged;

    /// <summary>Name of the folder being compiled right now, when there is one.</summary>
    public string? CompilingProject => CompilingPackage;

    /// <summary>The projects whose code the user has not allowed yet, or has changed since.</summary>
    public IReadOnlyList<CodeReview> PendingReviews =>
        Projects.Select(project => project.PendingReview = Approvals.Review(CodeReviewKind.StepProject, project.Path, project.Name,
                project.Packages.SelectMany(package => package.SourceFiles.Concat(package.AssemblyFiles)),
                _writers.GetValueOrDefault(project.Path)))
            .OfType<CodeReview>().ToList();

    /// <summary>Allows the code exactly as the review saw it.</summary>
    public Task Approve(CodeReview review)
    {
        Approvals.Approve(review.Path, review.Fingerprint);
        ReviewsChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Adds a project an agent created; it waits for the user before its steps run.</summary>
    public async Task AddProjectForReview(string folder, string writer)
    {
        _writers[Path.GetFullPath(folder)] = writer;
        await AddProject(folder);
        ReviewsChanged?.Invoke();
    }

    /// <summary>Writes (or, with null content, deletes) a file of a project for someone other than the user; the project then waits for review.</summary>
    public async Task WriteFromOutside(string projectPath, string filePath, string? content, string writer)
    {
        if (content is null)
        {
            File.Delete(filePath);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            await AtomicFile.WriteAllTextAsync(filePath, content);
        }
        _writers[Path.GetFullPath(projectPath)] = writer;
        await Reload();
        ReviewsChanged?.Invoke();
    }
}
