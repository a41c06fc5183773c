using System.Diagnostics.CodeAnalysis;

namespace Jalsavo.Sdk.Devices.Tams.Business.Tams;

/// <summary>
/// The outcome of one batch deletion.
/// </summary>
public sealed record TamsBatchDeletionResult
{
    /// <summary>The batch the outcome concerns.</summary>
    public required int Batch { get; init; }

    /// <summary>How the deletion concluded.</summary>
    public required TamsBatchDeletionOutcome Outcome { get; init; }

    /// <summary>Whether the batch was removed from the instrument.</summary>
    public bool Deleted => Outcome == TamsBatchDeletionOutcome.Deleted;

    /// <summary>The instrument's own account of the outcome.</summary>
    public required string Message { get; init; }

    /// <summary>The measurements of the batch, which no longer exists.</summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The result of <c>BatchDelete</c>, exactly as the instrument reports it.
/// </summary>
public enum TamsBatchDeletionOutcome
{
    /// <summary>Removed from the instrument.</summary>
    Deleted,

    /// <summary>The batch did not exist; nothing was deleted.</summary>
    NotFound,

    /// <summary>It could not be deleted, most often because it is still being gauged.</summary>
    Failed,
}
