using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Services;

/// <summary>Keeps the templates and import choices in memory rather than in a database.</summary>
public class InMemorySpectralRoiTemplateService : ISpectralRoiTemplateService
{
    private readonly List<RoiTemplate> _templates = [];
    /// <summary>
    /// Until a choice is made, imports analyse the whole image with no template named.
    /// </summary>
    private SpectralImportRegions _regions = new("whole", null);
    private GridSettings _grid = new();
    /// <summary>
    /// The default value of the enum applies until a scale is set.
    /// </summary>
    private ReflectanceScale _scale;

    public Task<GridSettings> GetGridSettings() => Task.FromResult(_grid);

    public Task SetGridSettings(GridSettings settings)
    {
        _grid = settings;
        return Task.CompletedTask;
    }

    /// <summary>The factor a spectral image's reflectances are taken to be in, as chosen.</summary>
    public Task<ReflectanceScale> GetReflectanceScale() => Task.FromResult(_scale);

    /// <summary>Set the factor a spectral image's reflectances are taken to be in, and put it
    /// into effect the next time one is imported.</summary>
    public Task SetReflectanceScale(ReflectanceScale scale)
    {
        // The scale is stored first so the options rebuilt next already include it.
        _scale = scale;
        return ApplyImportOptions();
    }

    public Task<IReadOnlyList<RoiTemplate>> GetTemplates() =>
        Task.FromResult<IReadOnlyList<RoiTemplate>>(_templates.ToList());

    public Task SaveTemplate(RoiTemplate template)
    {
        // Names are unique: saving under an existing name, compared case-sensitively, replaces
        // that template.
        _templates.RemoveAll(entry => entry.Name == template.Name);
        _templates.Add(template);

        // If the saved template is the one the import uses, the next import picks up the new
        // regions rather than the ones the choice still names.
        return ApplyImportOptions();
    }

    public Task DeleteTemplate(string name)
    {
        // The import choice may still name the deleted template. Rebuilding the options turns it
        // into the whole-image default at once.
        _templates.RemoveAll(entry => entry.Name == name);
        return ApplyImportOptions();
    }

    public Task<SpectralImportRegions> GetImportRegions() => Task.FromResult(_regions);

    public Task SetImportRegions(SpectralImportRegions regions)
    {
        _regions = regions;
        return ApplyImportOptions();
    }

    public Task ApplyImportOptions()
    {
        // The options are set on a static shared by every import, so the latest call from any
        // caller wins.
        SpectralImageImport.Options = SpectralImportChoice.Options(_regions, _templates, _scale);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Turns the chosen import mode into what the import extension consumes. A saved template may
/// since have been deleted, in which case the answer is the wide-field panel rather than an
/// error on every import.
/// </summary>
public static class SpectralImportChoice
{
    public static SpectralImageImportOptions Options(
        SpectralImportRegions choice,
        IReadOnlyList<RoiTemplate> templates,
        ReflectanceScale scale = ReflectanceScale.Automatic)
    {
        // An unknown mode falls back to the whole image, as a missing template does. The template
        // name is matched case-sensitively, the same way SaveTemplate compares names.
        SpectralImageImportOptions options = choice.Mode switch
        {
            "grid" => new SpectralImageImportOptions(Grid: true, Regions: []),
            "template" =>
                templates.FirstOrDefault(template => template.Name == choice.Template) is { } template
                    ? new SpectralImageImportOptions(Grid: false, template.ToImportRegions(), TemplateName: template.Name)
                    : SpectralImageImportOptions.WholeImageOnly,
            _ => SpectralImageImportOptions.WholeImageOnly
        };

        // The scale is a choice in its own right and is combined with whatever regions chosen,
        // so it cannot be nested inside the mode the way the templates and grid are.
        return scale == ReflectanceScale.Automatic ? options : options with { Scale = scale };
    }
}
