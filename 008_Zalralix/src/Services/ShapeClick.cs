using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services;

/// <summary>A value a clicked acceptance region carries, as a table shows it.</summary>
public sealed record ShapeValue(string Name, string Value, string? Unit, string? Column);

/// <summary>A click on an acceptance region, with the regions it resolved to.</summary>
public sealed record ShapeClick(IReadOnlyList<OverlayShape> Shapes, bool Shift = false);
