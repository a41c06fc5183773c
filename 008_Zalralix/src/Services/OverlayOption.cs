using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// One overlay-eligible filter image: its source id, a localization key for its label, and the
/// underlying image file. Resolved from <see cref="CompactMeasurement" /> by <see cref="ImageOverlays" />.
/// </summary>
public record OverlayOption(string SourceId, string LabelKey, FileReference File);
