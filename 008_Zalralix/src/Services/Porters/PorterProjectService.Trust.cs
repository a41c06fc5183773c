using Zalralix.Services.CodeTrust;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Porters;

// Code trust for porter projects, and drafts built outside the registered folders (the AI porter writer).
public sealed partial class PorterProjectService
{
    private CodeApprovals? _approvals;

    private CodeApprovals Approvals => _approvals ??= new CodeApprovals(
        Path.Combine(Path.GetDirectoryName(_settingsPath)!, "porter-approvals.json"));

    /// <summary>Raised when what waits for the user's approval changed.</summary>
    public event Action? ReviewsChanged;

    /// <summary>The porter projects whose code the user has not allowed yet, or has changed since.</summary>
    public IReadOnlyList<CodeReview> PendingReviews =>
        Porters.Select(porter => Approvals.Review(CodeReviewKind.PorterFolder, porter.Folder, porter.Title, SourceFiles(porter.Folder)))
            .OfType<CodeReview>().ToList();

    /// <summary>Builds the registered porters so their code can be reviewed.</summary>
    public async Task CheckTrust()
    {
        await Initialize();
        ReviewsChanged?.Invoke();
    }

    /// <summary>Allows the code exactly as the review saw it.</summary>
    public Task Approve(CodeReview review)
    {
        Approvals.Approve(review.Path, review.Fingerprint);
        ReviewsChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Builds a porter project that is not registered, such as a draft; it is not listed in <see cref="Porters"/>.</summary>
    public async Task<LoadedPorter> BuildDraft(string folder)
    {
        // Drafts are porters too: without the Porters licence nothing is compiled.
        if (_isLicensed is not null && !await _isLicensed())
            return new LoadedPorter { Folder = folder, ManifestError = "Porters need the Zalralix Porters licence." };
        return await Task.Run(() => Build(folder));
    }

    /// <summary>Lets go of a draft's assembly.</summary>
    public static void Discard(LoadedPorter porter) => porter.LoadContext?.Unload();
}
