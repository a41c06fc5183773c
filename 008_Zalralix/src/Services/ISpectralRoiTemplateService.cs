using Jalsavo.AppearanceElements.Porters.Devices.Envi;

namespace Zalralix.Services;

/// <summary>The spectral grid, reflectance scale, ROI templates and import regions a database keeps.</summary>
public interface ISpectralRoiTemplateService
{
    Task<GridSettings> GetGridSettings();

    Task SetGridSettings(GridSettings settings);

    Task<ReflectanceScale> GetReflectanceScale();

    Task SetReflectanceScale(ReflectanceScale scale);

    Task<IReadOnlyList<RoiTemplate>> GetTemplates();

    Task SaveTemplate(RoiTemplate template);

    Task DeleteTemplate(string name);

    Task<SpectralImportRegions> GetImportRegions();

    Task SetImportRegions(SpectralImportRegions regions);

    Task ApplyImportOptions();
}
