/*
 * Holds the ImageLab window's working state and builds its toolbar in code with RenderTreeBuilder
 * rather than markup. RenderToolbar emits a source picker when sources exist, then a ButtonGroup
 * whose content is RenderToolbarButtons, which in turn places RenderRecipeMenu inside a Menu. The
 * static helpers RenderMenuItem, RenderToolbarButton and RenderIcon each take a base sequence
 * number and add fixed offsets to it. Each element they open gets the CssScope attribute, so the
 * window's isolated styles also match elements built here. CsvQuote is a standalone text helper
 * for semicolon-separated values.
 */
using System.Text.Json;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Pages;

public partial class ImageLab : ZalralixWindow, IAsyncDisposable
{
    /// <summary>
    /// Added as a valueless attribute to each element opened in this file, so the component's
    /// scoped CSS selectors also match these hand-built elements.
    /// </summary>
    const string CssScope = "b-ckmgkzbfyy";

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    public override int Width { get; set; } = 1280;
    public override int Height { get; set; } = 860;

    List<ImageLabSource> _sources = [];
    readonly List<ImageLabStep> _steps = [];
    List<ImageLabStageResult> _stages = [];
    readonly Dictionary<string, string> _stagePreviewUrls = [];
    LayerPreferences _layers = new();
    Dictionary<string, string> _layerUrls = [];
    readonly LayerPreviewCache _layerPreviews = new();
    List<CalibrationProfile> _calibrationProfiles = [];
    string _calibrationSelection = "none";
    List<ReferenceSet> _referenceSets = [];
    string _activeReferenceSetId = "";
    Dictionary<string, double> _matchSampleFeatures = new();
    string? _matchSampleD50Unit;
    List<ImageRecipe> _recipes = [];
    List<ImageRecipeActivation> _activations = [];
    readonly List<ImageLabCompareSample> _compareSamples = [];
    readonly List<MeasureLine> _measureLines = [];
    string _scriptDraft = "";
    List<string> _scriptDiagnostics = [];
    List<DisposeWarning> _disposeWarnings = [];
    IReadOnlyList<EditorDiagnostic> _editorDiagnostics = [];

    void RenderToolbar(RenderTreeBuilder builder)
    {
        // With no sources loaded, the picker is skipped entirely and only the button group
        // renders.
        if (_sources.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "source-menu");
            builder.AddAttribute(2, CssScope);
            builder.OpenComponent<OptionMenu<string>>(3);
            // The menu's values are source ids; both templates below turn an id into display text
            // through SourceLabel.
            builder.AddComponentParameter(4, "Items", _sources.Select(source => source.Id).ToList());
            builder.AddComponentParameter(5, "Value", _selectedSourceId);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSourceSelected));
            builder.AddAttribute(7, "ItemTemplate", (RenderFragment<string>)(context => item =>
                item.AddContent(0, SourceLabel(context))));
            builder.AddAttribute(8, "SelectedTemplate", (RenderFragment<string>)(context => item =>
                item.AddContent(0, string.IsNullOrEmpty(context) ? L["Select image..."].Value : SourceLabel(context))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Sequence numbers are tied to source position, not render order, so the button group
        // keeps sequence 9 whether or not the picker block above ran, and diffing stays stable.
        builder.OpenComponent<ButtonGroup>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderToolbarButtons);
        builder.CloseComponent();
    }

    void RenderToolbarButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "ButtonClass", "nav icon");
        builder.AddComponentParameter(2, "ContentClass", "list");
        builder.AddAttribute(3, "MenuButton", (RenderFragment)(button => RenderIcon(button, 0, "book-open")));
        builder.AddAttribute(4, "MenuContent", (RenderFragment)RenderRecipeMenu);
        builder.CloseComponent();

        // Base sequences jump by 10 or 20 because RenderToolbarButton uses offsets up to
        // sequence+5. The literal spaces between them keep the buttons apart inline.
        builder.AddMarkupContent(5, " ");
        RenderToolbarButton(builder, 10, "nav icon", L["Open image file"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenFile), "folder-open");

        builder.AddMarkupContent(20, " ");
        // The class becomes "nav icon active" while compare mode is on and "nav icon " otherwise.
        // Because the callback's receiver is this, the component re-renders after the toggle and
        // the class updates.
        RenderToolbarButton(builder, 30, "nav icon " + (_compareMode ? "active" : ""), L["Compare samples"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { _compareMode = !_compareMode; }), "table");

        builder.AddMarkupContent(40, " ");
        RenderToolbarButton(builder, 50, "nav icon", L["Reference sets (grading)"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenReferenceManager), "target");

        builder.AddMarkupContent(60, " ");
        RenderToolbarButton(builder, 70, "nav icon " + (_showProjectManager ? "active" : ""), L["Step projects"].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenProjectManager), "folder-code");
    }

    void RenderRecipeMenu(RenderTreeBuilder builder)
    {
        // Every item in a loop reuses one sequence number, which is the normal pattern for
        // repeated content. Built-ins are loaded with true and user recipes with false.
        foreach (var builtIn in ImageLabBuiltInRecipes.All)
        {
            RenderMenuItem(builder, 0, "lock", L[builtIn.Name].Value,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadRecipe(builtIn, true)));
        }

        foreach (var recipe in _recipes)
        {
            // User recipes are keyed by Identifier so the diff keeps buttons matched to recipes
            // when the list changes. Built-ins get no key.
            RenderMenuItem(builder, 10, "book-open", recipe.Name,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadRecipe(recipe, false)),
                key: recipe.Identifier);
        }

        // Saving is offered but disabled while there are no steps.
        RenderMenuItem(builder, 20, "save", L["Save steps as recipe..."].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveRecipeAs),
            disabled: _steps.Count == 0);

        // Update, delete and export appear only when the loaded recipe has an Identifier.
        if (_loadedRecipe?.Identifier != null)
        {
            RenderMenuItem(builder, 30, "save", L["Update \"{0}\"", _loadedRecipe.Name].Value,
                EventCallback.Factory.Create<MouseEventArgs>(this, UpdateLoadedRecipe));
            RenderMenuItem(builder, 40, "trash-2", L["Delete \"{0}\"", _loadedRecipe.Name].Value,
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteLoadedRecipe));
            RenderMenuItem(builder, 50, "file-down", L["Export as JSON..."].Value,
                EventCallback.Factory.Create<MouseEventArgs>(this, ExportLoadedRecipe));
        }

        RenderMenuItem(builder, 60, "file-up", L["Import from JSON..."].Value,
            EventCallback.Factory.Create<MouseEventArgs>(this, ImportRecipe));

        // Table actions need a bundle. Apply is disabled unless steps exist, a source is selected
        // and no apply is in progress.
        if (_bundle != null)
        {
            RenderMenuItem(builder, 70, "table-properties", L["Apply as table metrics..."].Value,
                EventCallback.Factory.Create<MouseEventArgs>(this, ApplyToTable),
                disabled: _steps.Count == 0 || _selectedSourceId == null || _applying);

            foreach (var activation in _activations)
            {
                RenderMenuItem(builder, 80, "trash-2", L["Remove from table: {0}", activation.RecipeName].Value,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveActivation(activation)),
                    key: activation.Identifier);
            }
        }
    }

    /// <summary>
    /// This helper uses offsets 0 through 7 from sequence, so callers space base sequences 10
    /// apart. A null disabled omits the attribute. A bool is passed through, and Blazor drops the
    /// attribute when the value is false.
    /// </summary>
    static void RenderMenuItem(RenderTreeBuilder builder, int sequence, string icon, string label,
        EventCallback<MouseEventArgs> onClick, bool? disabled = null, object? key = null)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", "menu-item");
        if (disabled.HasValue)
            builder.AddAttribute(sequence + 2, "disabled", disabled.Value);
        builder.AddAttribute(sequence + 3, "onclick", onClick);
        builder.AddAttribute(sequence + 4, CssScope);
        // SetKey must run while the element is open and before its children, which is why it comes
        // before the icon.
        if (key != null)
            builder.SetKey(key);
        // Menu icons are fixed at size 14, while toolbar buttons leave Size unset and use the icon
        // component's default.
        RenderIcon(builder, sequence + 5, icon, 14);
        builder.AddMarkupContent(sequence + 6, " ");
        builder.AddContent(sequence + 7, label);
        builder.CloseElement();
    }

    static void RenderToolbarButton(RenderTreeBuilder builder, int sequence, string cssClass, string title,
        EventCallback<MouseEventArgs> onClick, string icon)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "title", title);
        builder.AddAttribute(sequence + 3, "onclick", onClick);
        builder.AddAttribute(sequence + 4, CssScope);
        RenderIcon(builder, sequence + 5, icon);
        builder.CloseElement();
    }

    static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
    {
        // The region gives the icon its own sequence space, so its internal numbers 0 to 2 cannot
        // collide with the caller's.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (size.HasValue)
            builder.AddComponentParameter(2, "Size", size.Value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is returned unchanged unless it contains a semicolon. In that case it is wrapped
    /// in double quotes and any inner quotes are doubled, so a;"b" becomes "a;""b""".
    /// </summary>
    internal static string CsvQuote(string value)
    {
        if (!value.Contains(';'))
            return value;

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
