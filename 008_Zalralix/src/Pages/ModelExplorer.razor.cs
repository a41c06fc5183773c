using System.Globalization;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Pages;

/// <summary>
/// The version history and the model comparison: every training run is a new version
/// of its model family, and checked versions can be run against the labelled test set.
/// The families are the TrainingRecords grouped by the configuration they ran from.
/// </summary>
[Route("/model-explorer")]
public partial class ModelExplorer : ZalralixWindow, IDisposable
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private ITrainingService TrainingService { get; set; } = null!;
    [Inject] private IPredictionService PredictionService { get; set; } = null!;
    [Inject] private IFilePickerService FilePickerService { get; set; } = null!;
    [Inject] private IAlertService AlertService { get; set; } = null!;

    public override int Width { get; set; } = 1100;
    public override int Height { get; set; } = 780;

    private List<TrainingRecord> _records = new();
    private Dictionary<string, PredictionModel> _modelsById = new();
    private Dictionary<string, TrainingConfiguration> _configurationsById = new();
    private List<Family> _families = new();
    private List<PredictionModel> _importedModels = new();

    private string? _selectedFamilyKey;
    private PredictionModel? _selectedImported;
    private string? _expandedRecordId;

    private readonly HashSet<string> _compareSelection = new();
    private readonly Dictionary<string, TestSetEvaluation> _evaluations = new();
    private bool _comparing;
    private string? _expandedEvaluationModelId;

    private Action? _onModelsChanged;
    private Action? _onTrainingStateChanged;

    /// <summary>
    /// One model family: all versions that ran from the same training configuration. The
    /// key is the configuration id - or the snapshot name for runs off a deleted
    /// configuration.
    /// </summary>
    private sealed record Family(string Key, string Name, List<TrainingRecord> Versions);

    /// <summary>
    /// This is a linear search over the families. It returns null when the key is null or the
    /// family disappeared in a reload.
    /// </summary>
    private Family? SelectedFamily => _families.FirstOrDefault(family => family.Key == _selectedFamilyKey);

    protected override async Task OnInitializedAsync()
    {
        Title = L["Model Explorer"];
        // Both handlers go through InvokeAsync because the events can be raised off the renderer's
        // sync context. They are kept in fields so Dispose can unsubscribe the same delegate
        // instances.
        _onModelsChanged = () => InvokeAsync(Load);
        _onTrainingStateChanged = () => InvokeAsync(Load);
        PredictionService.OnPredictionModelsChanged += _onModelsChanged;
        TrainingService.OnTrainingStateChanged += _onTrainingStateChanged;
        await Load();
    }

    private async Task Load()
    {
        _records = await TrainingService.GetRecords();
        var models = await PredictionService.GetAllModels();
        // Models without an identifier are dropped. A duplicate identifier would make ToDictionary
        // throw and abort the whole load.
        _modelsById = models.Where(model => model.Identifier is not null).ToDictionary(model => model.Identifier!);
        var configurations = await TrainingService.GetConfigurations();
        _configurationsById = configurations.Where(configuration => configuration.Identifier is not null)
            .ToDictionary(configuration => configuration.Identifier!);

        // Families: the versions, grouped by the configuration they ran from - records
        // whose model no longer exists are left out. Newest version first inside a family.
        _families = _records
            .Where(record => _modelsById.ContainsKey(record.ModelId))
            .GroupBy(record => record.ConfigurationId ?? record.ConfigurationSnapshot?.Name ?? "?")
            .Select(group => new Family(group.Key, FamilyName(group.Key, group.First()),
                group.OrderByDescending(record => record.Version).ToList()))
            .OrderBy(family => family.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The imported models: stored predictors without a training record, listed
        // by their name.
        var trainedModelIds = _records.Select(record => record.ModelId).ToHashSet();
        // Identifier is non-null here because only models with one were put into the dictionary. A
        // model counts as imported only if no record at all points at it, including records left
        // out of the families.
        _importedModels = _modelsById.Values
            .Where(model => !trainedModelIds.Contains(model.Identifier!))
            .OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Select: the first family, unless a selection survived the reload.
        if (_selectedFamilyKey is not null && SelectedFamily is null)
            _selectedFamilyKey = null;
        // The imported model is looked up again by id, so the selection points at the freshly
        // loaded instance. If the model is gone, it becomes null.
        var importedId = _selectedImported?.Identifier;
        if (importedId is not null)
            _selectedImported = _importedModels.FirstOrDefault(model => model.Identifier == importedId);
        // A surviving imported selection wins over the default. Otherwise the first family is
        // picked, and the key stays null when there are no families.
        if (_selectedFamilyKey is null)
            _selectedFamilyKey = _selectedImported is not null ? null : _families.FirstOrDefault()?.Key;
        StateHasChanged();
    }

    /// <summary>
    /// A live configuration name takes precedence over the snapshot name. A renamed configuration
    /// therefore shows its current name for all versions.
    /// </summary>
    private string FamilyName(string key, TrainingRecord newest)
        => _configurationsById.TryGetValue(key, out var configuration)
            ? configuration.Name
            : newest.ConfigurationSnapshot?.Name ?? L["Deleted configuration"];

    private PredictionModel? ModelOf(TrainingRecord record) => _modelsById.GetValueOrDefault(record.ModelId);

    /// <summary>
    /// Switching families drops the comparison, because the checked ids and results belong to the
    /// previous family's versions.
    /// </summary>
    private void SelectFamily(Family family)
    {
        _selectedFamilyKey = family.Key;
        _selectedImported = null;
        _compareSelection.Clear();
        _evaluations.Clear();
        _expandedEvaluationModelId = null;
    }

    private void SelectImported(PredictionModel model)
    {
        _selectedImported = model;
        _selectedFamilyKey = null;
    }

    private void ToggleExpanded(string recordId) => _expandedRecordId = _expandedRecordId == recordId ? null : recordId;

    private void ToggleCompare(string modelId, bool selected)
    {
        if (selected) _compareSelection.Add(modelId);
        else _compareSelection.Remove(modelId);
    }

    /// <summary>
    /// Runs every checked version against the labelled test set and fills the
    /// comparison table - all rows over the same test set, so the versions are
    /// comparable one by one.
    /// </summary>
    private async Task RunComparison()
    {
        var family = SelectedFamily;
        // The _comparing guard stops a second run from starting while the awaits below are still
        // in flight. The button is also disabled, but the guard does not rely on that.
        if (family is null || _compareSelection.Count == 0 || _comparing) return;
        _comparing = true;
        _evaluations.Clear();
        _expandedEvaluationModelId = null;
        try
        {
            // Only versions of the current family are run, so a checked id that no longer belongs
            // to it is skipped. The runs are sequential, in newest-first order.
            foreach (var record in family.Versions.Where(record => _compareSelection.Contains(record.ModelId)))
            {
                // StateHasChanged after each result makes the rows appear one by one. An exception
                // ends the loop, so later versions stay unevaluated while earlier rows remain.
                _evaluations[record.ModelId] = await TrainingService.EvaluateOnTestSet(record.ModelId);
                StateHasChanged();
            }
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Comparison failed"], exception.Message);
        }
        finally
        {
            _comparing = false;
        }
    }

    private async Task Export(string modelId, string modelName)
    {
        var targetPath = await FilePickerService.SaveFileAsync(new FileSaveOptions
        {
            Title = L["Save model as"],
            DefaultFileName = modelName + ".zip",
            Filter = "AI model (*.zip)|*.zip",
        });
        // A null or empty path means the dialog was cancelled, so nothing is exported and no alert
        // is shown.
        if (string.IsNullOrEmpty(targetPath)) return;
        try
        {
            await PredictionService.ExportModel(modelId, targetPath);
            await AlertService.ShowMessage(L["Model exported"], targetPath);
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Export failed"], exception.Message);
        }
    }

    /// <summary>
    /// The configuration of the run as a short line: what it trained on, how it was
    /// validated, the architecture, the hyperparameters and the augmentation.
    /// </summary>
    private string SnapshotSummary(TrainingRecord record)
    {
        var snapshot = record.ConfigurationSnapshot;
        if (snapshot is null) return "";
        // A null snapshot yields an empty line, so the detail row simply renders blank.
        List<string> parts =
        [
            AiImageSources.Label(CompositeImageSource.MakeId(snapshot.ImageSourceIds), label => L[label].ToString()),
            snapshot.SplitMode == TrainingSplitMode.Automatic
                ? L["Automatic split ({0}% validation)", (int)Math.Round(snapshot.ValidationFraction * 100)].ToString()!
                : L["Manual split"].ToString(),
            snapshot.Hyperparameters.Architecture,
            L.Plural(snapshot.Hyperparameters.Epochs, "{0} epoch", "{0} epochs").ToString() ?? "",
            "LR " + snapshot.Hyperparameters.LearningRate.ToString(CultureInfo.InvariantCulture),
            $"Batch {snapshot.Hyperparameters.BatchSize}",
            snapshot.Augmentation.AnyEnabled ? L["Augmentation on"].ToString()! : L["Augmentation off"].ToString()!,
        ];
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Unsubscribing keeps the services from holding this page alive and from calling Load after it
    /// is gone.
    /// </summary>
    public void Dispose()
    {
        if (_onModelsChanged is not null) PredictionService.OnPredictionModelsChanged -= _onModelsChanged;
        if (_onTrainingStateChanged is not null) TrainingService.OnTrainingStateChanged -= _onTrainingStateChanged;
    }
}
