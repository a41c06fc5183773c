using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.ImageLab;

/// A pickable recipe source for the ImageLab palette.
public sealed record ImageLabSource(
    string Id,
    string Label,
    bool IsHeightmap);
