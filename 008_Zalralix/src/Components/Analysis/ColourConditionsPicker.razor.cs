using CorUI;
using CorUI.Controls;
using CorUI.Services.Alert;
using CorUI.Services;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using System.Globalization;
using System.Text.Json;
using Zalralix.Analysis;
using InfiniLore.Lucide;
using Zalralix.Services.Analysis;
using Zalralix.Services;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Components.Analysis;

/// <summary>
///     A menu for the colorimetry of one table. It sets the condition sets (illuminant and observer)
///     that the L*a*b* columns are computed under, the CAM16 preset and the CMC weighting.
/// </summary>
/// <remarks>
///     Six sets at most; the first is the primary one. The settings are stored in the extension
///     configuration of the bundle. The menu is shown only for bundles with spectral data while the
///     colorimetry extension is present. It offers to switch colorimetry on when it is not running.
/// </remarks>
public partial class ColourConditionsPicker : IDisposable
{
    /// <summary>
    /// The markup disables Add once this many sets exist.
    /// </summary>
    private const int MaxSets = 6;

    /// <summary>
    /// The groups are built once per process from the CIE illuminant names. Measured light sources
    /// are appended per render.
    /// </summary>
    static readonly IReadOnlyList<IlluminantGroup> IlluminantGroups = BuildGroups();

    [Inject] IExtensionTableService? ExtensionTables { get; set; }
    [Inject] IExtensionRegistry? Registry { get; set; }
    [Inject] IMeasurementService? MeasurementService { get; set; }

    /// <summary>The measured spectra behind the Measured light sources group and Import light source.</summary>
    [Inject] ILightSourceLibrary? LightSources { get; set; }
    [Inject] IAlertService? Alerts { get; set; }

    /// <summary>The local file dialog behind Import light source.</summary>
    [Inject] IFilePickerService? FilePicker { get; set; }
    [Inject] IStringLocalizer<Global>? Texts { get; set; }
    IStringLocalizer<Global> L => Texts!;

    /// <summary>The measurement bundle the table's extension state is written to.</summary>
    [Parameter, EditorRequired]
    public string BundleId { get; set; }

    /// <summary>
    /// With three sets, this shows the primary set's label followed by "+2".
    /// </summary>
    string ButtonText =>
        _conditions.Count > 1
            ? $"{_conditions[0].Label} +{_conditions.Count - 1}"
            : _conditions[0].Label;
    string? _lightMessage;
    string? _cmc;
    int _revision;
    List<ColourConditions> _conditions;
    Cam16Preset? _cam16;
    bool _applicable;
    bool _running;
    bool _busy;
    string? _loadedBundleId;

    /// <summary>The CIE illuminants by category, followed by the measured light sources.</summary>
    IEnumerable<string> IlluminantItems =>
        IlluminantGroups.SelectMany(group => group.Names).Concat(CieTables.RegisteredNames);

    /// <summary>The category of an illuminant, so that the picker lists it under its heading.</summary>
    string IlluminantGroupOf(string name) =>
        IlluminantGroups.FirstOrDefault(group => group.Names.Contains(name)) is { } match
            ? Texts![match.Label]
            : Texts!["Measured light sources"];

    sealed record IlluminantGroup(string Label, IReadOnlyList<string> Names);

    static IReadOnlyList<IlluminantGroup> BuildGroups()
    {
        var names = CieTables.IlluminantNames;
        return
        [
            new IlluminantGroup("Daylight", names.Where(name => name is "D65" or "D50" or "D55" or "D75").ToList()),
            new IlluminantGroup("Incandescent and historic", names.Where(name => name is "A" or "C").ToList()),
            new IlluminantGroup("Indoor daylight", names.Where(name => name.StartsWith("ID", StringComparison.Ordinal)).ToList()),
            new IlluminantGroup("LED", names.Where(name => name.StartsWith("LED-", StringComparison.Ordinal)).ToList()),
            new IlluminantGroup("Fluorescent", names.Where(name => name.StartsWith("FL", StringComparison.Ordinal)).ToList())
        ];
    }

    /// <summary>The Off entry ahead of the presets.</summary>
    static IEnumerable<string> Cam16Items => [""];

    /// <summary>
    /// The empty Off entry comes first. Cam16Label falls back to "Off" for it.
    /// </summary>
    IEnumerable<string> Cam16Choices =>
        Cam16Items.Concat(ColourConditionsSettings.Cam16Presets.Select(preset => preset.Id));

    string Cam16Label(string id) =>
        ColourConditionsSettings.Cam16Presets.FirstOrDefault(preset => preset.Id == id) is { } preset
            ? Texts![preset.Name]
            : Texts!["Off"];

    IEnumerable<string> CmcItems
    {
        get
        {
            yield return "2:1";
            yield return "1:1";
            // A stored weighting other than the two presets is listed as a third item, so the menu
            // can still show the current value.
            if (_cmc is not null and not "2:1" and not "1:1")
                yield return _cmc;
        }
    }

    string CmcLabel(string value) => value switch
    {
        "2:1" => Texts!["2:1, acceptability"],
        "1:1" => Texts!["1:1, perceptibility"],
        _ => value ?? ""
    };

    protected override void OnInitialized()
    {
        // Dispose detaches this handler again, so the registry keeps no reference to a disposed
        // picker.
        Registry!.OnActivationChanged += OnActivationChanged;
    }

    public void Dispose() => Registry!.OnActivationChanged -= OnActivationChanged;

    protected override async Task OnParametersSetAsync()
    {
        // The bundle is loaded only when BundleId changes. Later changes in activation arrive
        // through OnActivationChanged instead.
        if (_loadedBundleId == BundleId)
            return;
        _loadedBundleId = BundleId;
        await Load();
    }

    async Task Load()
    {
        var bundle = string.IsNullOrEmpty(BundleId) ? null : await MeasurementService!.GetMeasurementBundle(BundleId);
        // Without a bundle or the colorimetry extension the menu is hidden. The earlier conditions
        // are left as they are.
        if (bundle == null || Registry!.Find("jalsavo.colour.colorimetry") == null)
        {
            _applicable = false;
            return;
        }

        // The menu applies only when at least one source of the bundle is a spectrum.
        _applicable = ExtensionMapping.ToExtensionBundle(bundle, Registry.IsExtensionMetricId).Sources
            .Any(source => source.Kind == "spectrum");
        var settings = Registry.GetConfiguration(bundle, "jalsavo.colour.colorimetry");
        _conditions = ColourConditionsSettings.Read(settings).ToList();
        _cam16 = ColourConditionsSettings.ReadCam16(settings);
        if (Registry.Find("jalsavo.colour.difference") != null)
        {
            var cmc = Registry.GetConfiguration(bundle, "jalsavo.colour.difference").Read<CmcSettings>();
            // Invariant culture keeps the decimal point, so the value splits on ':' and parses
            // back in SetCmc; CmcL 2 and CmcC 1 give "2:1", while 1.5 and 1 give "1.5:1".
            _cmc = string.Create(CultureInfo.InvariantCulture, $"{cmc.CmcL:0.##}:{cmc.CmcC:0.##}");
        }

        var states = await ExtensionTables!.Describe(BundleId);
        // If the extension has no state for this bundle, it counts as not running, and the
        // Activate note is shown.
        _running = states.FirstOrDefault(state => state.Extension.Info.Id == "jalsavo.colour.colorimetry")?.IsRunning ?? false;
    }

    sealed class CmcSettings
    {
        public double CmcL { get; set; } = 2.0;
        public double CmcC { get; set; } = 1.0;
    }

    void OnActivationChanged(string extensionId, string? bundleId)
    {
        // A null bundle id is taken as a change that may affect every bundle, so this table
        // reloads too.
        if (bundleId == null || bundleId == BundleId)
            InvokeAsync(async () =>
            {
                await Load();
                StateHasChanged();
            });
    }

    Task SetIlluminant(int index, string illuminant)
    {
        // An empty selection changes nothing.
        return string.IsNullOrEmpty(illuminant)
            ? Task.CompletedTask
            : Save(index, _conditions[index] with { Illuminant = illuminant });
    }

    Task SetObserver(int index, int observer) => Save(index, _conditions[index] with { Observer = observer });

    Task Add()
    {
        // This tries each CIE illuminant with the primary set's observer and takes the first whose
        // label is not yet in use. If every label is taken, nothing is added.
        var next = CieTables.IlluminantNames
            .Select(name => new ColourConditions(name, _conditions[0].Observer))
            .FirstOrDefault(candidate => _conditions.All(existing => existing.Label != candidate.Label));
        return next == null ? Task.CompletedTask : Store([.. _conditions, next]);
    }

    Task SetCam16(string presetId)
    {
        // An id that matches no preset, such as the empty Off entry, sets the preset to null and
        // switches CAM16 off.
        _cam16 = ColourConditionsSettings.Cam16Presets.FirstOrDefault(preset => preset.Id == presetId);
        return Store(_conditions);
    }

    async Task SetCmc(string? value)
    {
        var parts = value?.Split(':');
        // Anything that is not two invariant numbers separated by one ':' is ignored, and nothing
        // is stored.
        if (parts is not { Length: 2 }
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lightness)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var chroma))
            return;

        _busy = true;
        try
        {
            // The value is set before the save, so the menu shows the new weighting while the save
            // is running.
            _cmc = value;
            await ExtensionTables!.SetConfiguration(BundleId, "jalsavo.colour.difference",
                JsonSerializer.Serialize(new { CmcL = lightness, CmcC = chroma }));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Positions shift after the removal, and the second set becomes primary when the first is
    /// removed.
    /// </summary>
    Task Remove(int index) => Store(_conditions.Where((_, position) => position != index).ToList());

    Task Save(int index, ColourConditions changed)
    {
        // Sets are matched by label. Choosing the label that is already at this index is not a
        // duplicate, so it is stored again unchanged.
        var duplicate = _conditions.FindIndex(entry => entry.Label == changed.Label);
        if (duplicate >= 0 && duplicate != index)
        {
            _lightMessage = Texts!["{0} is already condition set {1}.", changed.Label, duplicate + 1];
            _revision++; // Snaps the picker back to the stored choice
            return Task.CompletedTask;
        }

        _lightMessage = null;
        var conditions = _conditions.ToList();
        conditions[index] = changed;
        return Store(conditions);
    }

    async Task Store(List<ColourConditions> conditions)
    {
        _busy = true;
        try
        {
            // DistinctBy keeps the first entry for each label, so a set earlier in the list, and
            // the primary above all, wins over a later one with the same label.
            _conditions = conditions.DistinctBy(entry => entry.Label).ToList();
            await ExtensionTables!.SetConfiguration(BundleId, "jalsavo.colour.colorimetry",
                ColourConditionsSettings.ToJson(_conditions, _cam16));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Switches this table's colorimetry on, enabling the extension first when it has none yet.</summary>
    async Task SwitchOn()
    {
        _busy = true;
        try
        {
            // The extension is enabled globally first, because switching it on for this bundle
            // needs it to be enabled.
            if (!await Registry!.IsEnabled("jalsavo.colour.colorimetry"))
                await Registry.SetEnabled("jalsavo.colour.colorimetry", true);
            await ExtensionTables!.SetActive(BundleId, "jalsavo.colour.colorimetry", true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    ///     Imports a measured spectrum as an illuminant through a local file dialog. The file name gives
    ///     the label; importing the same name again adds a new version. The first imported light source
    ///     becomes the primary illuminant.
    /// </summary>
    async Task ImportLightSource()
    {
        var picked = await FilePicker!.PickFilesAsync(new FilePickerOptions
        {
            Title = Texts!["Import light source..."],
            Filter = $"{L["CSV / text"]}|*.csv;*.txt|{L["All files"]}|*.*"
        });
        // An empty result means the dialog was cancelled.
        if (picked.Count == 0)
            return;

        try
        {
            var path = picked[0];
            var lights = await LightSources!.ImportAll(
                Path.GetFileNameWithoutExtension(path), await File.ReadAllTextAsync(path), Path.GetFileName(path));
            var light = lights[0]; // The only one, or the first of several
            // This goes through Save, so the duplicate check applies, and the primary set keeps
            // its observer.
            await Save(0, _conditions[0] with { Illuminant = light.Label }); // Selected straight away as the primary illuminant
            _lightMessage = lights.Count != 1
                ? Texts!["{0} light sources imported, one per column: {1}. The first is now the primary illuminant.",
                    lights.Count, string.Join(", ", lights.Select(entry => entry.Label))]
                : Texts!["{0} imported: {1} values from {2} to {3} nm.",
                    light.Label, light.Wavelengths.Length, light.Wavelengths[0], light.Wavelengths[^1]];
        }
        catch (FormatException ex)
        {
            _lightMessage = ex.Message;
        }
    }

    /// <summary>
    ///     Deletes a measured light source — a confirm first when another table uses it, since those
    ///     tables' colorimetry reverts to D65.
    /// </summary>
    async Task DeleteLightSource(string label)
    {
        var bundles = await MeasurementService!.GetMeasurementBundles();
        // Only other tables are counted here. In this table, deleting is already blocked in the
        // markup while a set uses the light source.
        var users = bundles
            .Where(bundle => bundle.Identifier != BundleId)
            .Where(bundle => ColourConditionsSettings.Read(Registry!.GetConfiguration(bundle, "jalsavo.colour.colorimetry"))
                .Any(entry => entry.Illuminant == label))
            .Select(bundle => bundle.Name).Distinct().ToList();
        // At most five table names go into the prompt. An ellipsis marks the rest.
        if (users.Count > 0
            && !await Alerts!.ShowConfirm(Texts!["Delete light source"],
                Texts["{0} is used by {1}. Those tables compute their colour columns under D65 once it is deleted.",
                    label, string.Join(", ", users.Take(5)) + (users.Count > 5 ? " …" : "")]))
            return;

        _busy = true;
        try
        {
            await LightSources!.Delete(label);
            _lightMessage = Texts!["{0} deleted.", label];
        }
        finally
        {
            _busy = false;
        }
    }
}
