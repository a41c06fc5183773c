namespace Zalralix.Services.CodeTrust;

using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.Porters;

/// <summary>
/// Combines the code reviews outstanding from step projects and porters, routes approvals to the
/// service that owns each review, and tracks which reviews were dismissed this session.
/// </summary>
public sealed class CodeTrustService : IDisposable
{
    private readonly StepProjectService _steps;
    private readonly PorterProjectService _porters;
    /// <summary>
    /// Holds signatures, not review objects, so a dismissal still matches a rebuilt but equal
    /// review and lapses once a hash changes.
    /// </summary>
    private readonly HashSet<string> _dismissed = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    private Task? _porterCheck;

    public CodeTrustService(StepProjectService steps, PorterProjectService porters)
    {
        _steps = steps;
        _porters = porters;
        // Every source event is forwarded as Changed, so subscribers need only this one event;
        // Dispose removes the same four handlers.
        _steps.Changed += OnChanged;
        _steps.CompilingChanged += OnChanged;
        _steps.ReviewsChanged += OnChanged;
        _porters.ReviewsChanged += OnChanged;
    }

    public event Action? Changed;

    /// <summary>
    /// Every review outstanding from step projects and porters; <see cref="Unanswered"/>
    /// is the same list with the session's dismissals taken out.
    /// </summary>
    public IReadOnlyList<CodeReview> Pending =>
    [
        .._steps.PendingReviews,
        .._porters.PendingReviews,
    ];

    /// <summary>
    /// Reviews not yet dismissed this session — the count the toolbar indicator shows, and
    /// the set the dialog works through one decision at a time.
    /// </summary>
    public IReadOnlyList<CodeReview> Unanswered
    {
        get
        {
            // Pending is rebuilt on each read; the lock only guards _dismissed against concurrent
            // Dismiss calls.
            lock (_lock)
                return Pending.Where(review => !_dismissed.Contains(review.Signature)).ToList();
        }
    }

    public bool IsCompiling => _steps.IsCompiling;
    public string? CompilingProject => _steps.CompilingProject;

    /// <summary>
    /// Runs the porters' trust check once, unless they are already initialised; the task is
    /// cached so concurrent and later callers share one check rather than prompting twice.
    /// </summary>
    public Task CheckPorters()
    {
        // Once set, the cached task is returned even after it completes or faults, so the check
        // never runs twice in a session.
        lock (_lock)
            return _porterCheck ??= _porters.Initialized ? Task.CompletedTask : _porters.CheckTrust();
    }

    /// <summary>
    /// Embedded recipes and extension folders belong to step projects; every other kind goes to the
    /// porter service.
    /// </summary>
    public Task Approve(CodeReview review) => review.Kind switch
    {
        CodeReviewKind.EmbeddedRecipe or CodeReviewKind.StepProject => _steps.Approve(review),
        _ => _porters.Approve(review),
    };

    public async Task ApproveAll(IEnumerable<CodeReview> reviews)
    {
        // The list is copied first, so approving, which may alter pending reviews, doesn't disturb
        // the enumeration; approvals run one after another.
        foreach (var review in reviews.ToList())
            await Approve(review);
    }

    public void Dismiss(IEnumerable<CodeReview> reviews)
    {
        lock (_lock)
            foreach (var review in reviews) _dismissed.Add(review.Signature);
        // Raised outside the lock so handlers that read Unanswered don't run while it is held.
        Changed?.Invoke();
    }

    private void OnChanged() => Changed?.Invoke();

    public void Dispose()
    {
        _steps.Changed -= OnChanged;
        _steps.CompilingChanged -= OnChanged;
        _steps.ReviewsChanged -= OnChanged;
        _porters.ReviewsChanged -= OnChanged;
    }
}
