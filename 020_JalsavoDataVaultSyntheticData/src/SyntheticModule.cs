using System;

namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// One report module and its metric groups.
/// </summary>
public sealed record SyntheticModule(Guid Id, string Identifier, string Title, string[] MetricGroups);
