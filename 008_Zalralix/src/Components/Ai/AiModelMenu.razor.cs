using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Ai;
using Zalralix.Services.Ai.Providers;
using Zalralix.Pages;

namespace Zalralix.Components.Ai;

/// <summary>
/// Model and effort selection for the chat, as a dropdown: the models the
/// provider currently lists, and the reasoning effort.
///
/// The model list is kept for the current provider, so opening the menu again
/// does not fetch it anew. An empty list hints at the setting for entering one.
/// </summary>
public partial class AiModelMenu : ComponentBase, IDisposable
{
    /// <summary>Below this many listed models a filter adds no help.</summary>
    private const int FilterThreshold = 10;

    /// <summary>
    /// Model-name fragments that clearly belong to a non-chat family.
    /// </summary>
    private static readonly string[] NonChatModelHints =
    {
        "embed", "tts", "whisper", "dall-e", "moderation", "transcribe",
        "audio", "realtime", "image", "search", "babbage", "davinci",
    };

    private CorUI.Controls.Menu? _menu;
    private AiSettings _settings = new AiSettings();
    private IReadOnlyList<string> _models = Array.Empty<string>();
    private string _filter = string.Empty;
    private AiProvider? _modelsOf;
    private bool _loading;

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;
    [Inject] private AiSettingsStore SettingsStore { get; set; } = default!;
    [Inject] private IChatClientFactory ClientFactory { get; set; } = default!;

    /// <summary>Models shown after filtering.</summary>
    private IEnumerable<string> VisibleModels =>
        string.IsNullOrWhiteSpace(_filter)
            ? _models
            : _models.Where(model => model.Contains(
                _filter.Trim(), StringComparison.OrdinalIgnoreCase));

    protected override void OnInitialized()
    {
        _settings = SettingsStore.Load();

        // The settings can change elsewhere.
        SettingsStore.Changed += OnSettingsChanged;
    }

    /// <summary>Fetch the models when the menu opens.</summary>
    private async Task OnOpened()
    {
        // Each opening starts without a filter
        _filter = string.Empty;

        // Kept for the provider: opening again does not fetch what is already known
        if (_modelsOf == _settings.Provider && _models.Count > 0)
        {
            // An empty list never counts as known, so a provider that lists nothing is asked again
            // on every opening.
            return;
        }

        _loading = true;
        // Render now so the spinner shows while the await below is still pending.
        StateHasChanged();

        // Blank names are dropped and Distinct keeps the first copy, so the prepended current
        // model always comes first in the list.
        IReadOnlyList<string> listed = await ClientFactory.ListModels();

        // Embedding and speech models cannot answer, so they are left out.
        // The current one is kept even if it was filtered away wrongly.
        _models = listed
            .Where(model => !NonChatModelHints.Any(hint =>
                model.Contains(hint, StringComparison.OrdinalIgnoreCase)))
            .Prepend(_settings.EffectiveModel)
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Remembering the provider lets the next opening skip the fetch for the same provider.
        _modelsOf = _settings.Provider;

        _loading = false;
    }

    private async Task SelectModel(string model)
    {
        _settings.Model = model;
        // The choice is stored before the menu closes, so it is saved even if closing fails.
        SettingsStore.Save(_settings);
        if (_menu != null) await _menu.Close();
    }

    private async Task SelectEffort(AiEffort effort)
    {
        _settings.Effort = effort;
        SettingsStore.Save(_settings);
        if (_menu != null) await _menu.Close();
    }

    private async Task OpenSettings()
    {
        // The menu closes first so it does not stay open over the settings window.
        if (_menu != null) await _menu.Close();
        await CorUI.CorWindow.OpenOrShow<Settings>();
    }

    /// <summary>
    /// The default effort, and any value not matched here, reads as the model's own default.
    /// </summary>
    private string EffortLabel(AiEffort effort) => effort switch
    {
        AiEffort.Low => L["Low"].Value,
        AiEffort.Medium => L["Medium"].Value,
        AiEffort.High => L["High"].Value,
        AiEffort.ExtraHigh => L["Extra high"].Value,
        AiEffort.Max => L["Maximum"].Value,
        _ => L["Model default"].Value,
    };

    /// <summary>What each level asks of the model, in plain words.</summary>
    private string EffortHint(AiEffort effort) => effort switch
    {
        AiEffort.Low => L["Fast answers for simple questions"].Value,
        AiEffort.Medium => L["Balanced speed and care"].Value,
        AiEffort.High => L["Thinks longer, for analyses"].Value,
        AiEffort.ExtraHigh => L["Thorough, for long multi-step tasks"].Value,
        AiEffort.Max => L["Most thorough, slowest and most costly"].Value,
        _ => L["Sends no setting; works with every model"].Value,
    };

    /// <summary>
    /// The provider is compared before _settings is replaced, since afterwards both would hold the
    /// new value.
    /// </summary>
    private void OnSettingsChanged()
    {
        // A new provider means a new model list
        if (_settings.Provider != SettingsStore.Load().Provider)
        {
            // An empty list makes the next opening fetch again, whatever _modelsOf still holds.
            _models = Array.Empty<string>();
        }

        _settings = SettingsStore.Load();
        // The event can fire outside the renderer's context, so the render goes through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribing keeps the store from calling into a component that is gone.
    /// </summary>
    public void Dispose() => SettingsStore.Changed -= OnSettingsChanged;
}
