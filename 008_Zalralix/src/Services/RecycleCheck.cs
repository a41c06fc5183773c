namespace Zalralix.Services;

/// <summary>
/// What a recycle request would do: which items can be deleted, which are held by jobs, and the
/// names of those jobs and references.
/// </summary>
public sealed record RecycleCheck(
    IReadOnlyList<string> Deletable,
    IReadOnlyList<string> JobLinked,
    IReadOnlyList<string> JobNames,
    IReadOnlyList<string> ReferenceNames,
    IReadOnlyList<string> OpenJobNames);
