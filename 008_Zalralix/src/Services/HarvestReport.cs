using System.Collections.Generic;

namespace Zalralix.Services;

/// <summary>What happened.</summary>
public sealed record HarvestReport(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Updated,
    int Unchanged,
    int ChangesKept,
    IReadOnlyList<HarvestNotImported> NotImported,
    int AlreadyHeld,
    bool Completed,
    bool Cancelled,
    string? Error,
    IReadOnlyList<string> Upgraded);
