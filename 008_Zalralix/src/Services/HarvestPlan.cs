using System.Collections.Generic;

namespace Zalralix.Services;

/// <summary>
/// What the operator asked for. All inputs.
/// </summary>
public sealed record HarvestPlan(
    string DeviceIdentifier,
    string Title,
    string BundleId,
    IReadOnlyList<string> MeasIds,
    string Level = "mapsSurface",
    string? Address = null,
    bool Redownload = false);
