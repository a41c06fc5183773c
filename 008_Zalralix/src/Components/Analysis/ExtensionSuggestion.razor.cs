/*
 * Shows, for one bundle, a row per analysis extension that the extension table service suggests
 * for it. Each row has buttons to call SetActive with true or false, and a link that raises
 * OpenExtensions. Suggestions are fetched when the bundle id changes and after each decision. They
 * are also fetched when the registry reports an activation change for this bundle or for all
 * bundles. The registry subscription starts on initialization and ends in Dispose.
 */
using Zalralix.Services.Analysis;
using CorUI.Controls;
using InfiniLore.Lucide;
using Zalralix.Analysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Zalralix.Components.Analysis;

/// <summary>
/// The suggestion line an extension table offers about itself when it has at least one
/// analysis extension its bundle could use.
/// </summary>
public class ExtensionSuggestion : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IExtensionTableService ExtensionTables { get; set; } = null!;
    [Inject] private IExtensionRegistry Registry { get; set; } = null!;

    /// <summary>The table the suggestions are about. Without one there are none.</summary>
    [Parameter, EditorRequired] public string BundleId { get; set; } = "";

    /// <summary>Shows the extensions panel, where the suggestion leads.</summary>
    [Parameter] public EventCallback OpenExtensions { get; set; }

    /// <summary>
    /// The extensions offered for the loaded bundle; empty when BundleId is empty.
    /// </summary>
    private IReadOnlyList<IAnalysisExtension> _suggestions = Array.Empty<IAnalysisExtension>();
    /// <summary>
    /// The bundle id the suggestions were last loaded for. Starting at null means the first
    /// parameter set always loads, even for an empty id.
    /// </summary>
    private string? _loadedBundleId;
    /// <summary>
    /// True while a decision is being saved. It disables the activate and decline buttons, so a
    /// second click cannot start another call.
    /// </summary>
    private bool _busy;

    protected override void OnInitialized()
    {
        Registry.OnActivationChanged += OnActivationChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reloads only when the id changes, so parent re-renders with the same id do not query the
        // service again.
        if (_loadedBundleId != BundleId)
        {
            _loadedBundleId = BundleId;
            await Load();
        }
    }

    public void Dispose()
    {
        Registry.OnActivationChanged -= OnActivationChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var extension in _suggestions)
        {
            var info = extension.Info;
            var name = ExtensionTexts.Localize(info.Names, info.Id);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "extension-suggestion");
            builder.SetKey(info.Id);

            builder.OpenComponent<LucideIcon>(2);
            builder.AddComponentParameter(3, "Name", "blocks");
            builder.AddComponentParameter(4, "Size", 15);
            builder.CloseComponent();

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "suggestion-text");
            builder.AddAttribute(7, "title", ExtensionTexts.Localize(info.Descriptions, ""));
            builder.AddContent(8, L["{0} can be computed for this table.", name].Value);
            builder.CloseElement();

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "primary small");
            builder.AddAttribute(11, "disabled", _busy);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Decide(info.Id, true)));
            builder.AddContent(13, L["Activate"].Value);
            builder.CloseElement();

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "small");
            builder.AddAttribute(16, "disabled", _busy);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Decide(info.Id, false)));
            builder.AddContent(18, L["Not for this table"].Value);
            builder.CloseElement();

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "link small");
            // The link stays enabled while busy; it only raises OpenExtensions.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExtensions));
            builder.AddContent(22, L["Extensions"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    private async Task Load()
    {
        _suggestions = string.IsNullOrEmpty(BundleId)
            ? Array.Empty<IAnalysisExtension>()
            : await ExtensionTables.Suggestions(BundleId);
    }

    private void OnActivationChanged(string extensionId, string? bundleId)
    {
        // An event without a bundle id concerns every bundle; events for other bundles are
        // ignored.
        if (bundleId != null && bundleId != BundleId) return;

        // The registry event may be raised outside the renderer's context, so the reload and
        // re-render are dispatched through InvokeAsync. The returned task is not awaited.
        _ = InvokeAsync(async () =>
        {
            await Load();
            StateHasChanged();
        });
    }

    private async Task Decide(string extensionId, bool active)
    {
        // Because the handler runs as an EventCallback, the component re-renders at the first
        // await with the buttons disabled, and again once the handler completes.
        _busy = true;
        try
        {
            await ExtensionTables.SetActive(BundleId, extensionId, active);
            await Load();
        }
        finally
        {
            // Clearing the flag in finally means the buttons do not stay disabled when SetActive
            // or Load throws.
            _busy = false;
        }
    }
}
