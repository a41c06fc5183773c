using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Container class for each tab that will be produced in the Image lab
/// </summary>

public record ImageTab(ImageTabType Type, string Label, List<FileCollection> FileCollections);
