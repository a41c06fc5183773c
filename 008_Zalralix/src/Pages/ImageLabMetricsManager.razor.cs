/*
 * Lists the Image Lab recipes for the table's current measurement bundle and lets the user switch
 * each one on or off, pick the image source it runs on, and watch its progress or results. Reload
 * builds the shared state (recipe rows, activations of this bundle, image sources found in the
 * table, and a status per activation), and the render code only reads that state. Toggle,
 * ChangeSource and the "Compute again" buttons all funnel into Apply. Apply marks the row in
 * _running, runs the analysis with a progress callback, then tells the measurement service the
 * bundle changed and reloads. Dispose only raises a flag that stops late callbacks and reloads
 * from touching the component.
 */
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Microsoft.Extensions.Localization;

namespace Zalralix.Pages;

/// <summary>
/// One row per Image Lab recipe: switching it on computes the recipe in the background over every measurement
/// of the table and adds its metrics as columns of the measurement table. A built-in recipe is saved as a copy
/// in the user's recipes when it is switched on.
/// </summary>
public class ImageLabMetricsManager : ComponentBase, IDisposable
{
    /// <summary>
    /// Added with no value to every element this component renders itself, so styles scoped to this
    /// component match them; it is not passed to child components such as Toggle or OptionMenu.
    /// </summary>
    private const string ScopeAttribute = "b-bw9yxpjobf";

    [Inject]
    private IAlertService AlertService { get; set; }

    [Inject]
    private IImageRecipeAnalysisService AnalysisService { get; set; }

    [Inject]
    private IImageRecipeService RecipeService { get; set; }

    [Inject]
    private IMeasurementService MeasurementService { get; set; }

    [Inject]
    private IDataTableService DataTableService { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    /// <summary>
    /// Key is "builtin:" plus the name for a built-in recipe and the saved Identifier otherwise; it
    /// keys _running, _chosenSource and the row's SetKey, so it must stay stable across reloads.
    /// </summary>
    private sealed record RecipeEntry(string Key, ImageRecipe Recipe, bool BuiltIn);

    /// <summary>
    /// Replaced as a whole on each Reload; the render loop walks this list in order.
    /// </summary>
    private List<RecipeEntry> _entries = new();
    private List<ImageRecipeActivation> _activations = new();
    private List<ImageLabSource> _sources = new();
    /// <summary>
    /// Keyed by activation Identifier and rebuilt on every Reload.
    /// </summary>
    private readonly Dictionary<string, ImageRecipeActivationStatus> _status = new();
    /// <summary>
    /// The user's menu choice per row Key; Reload never clears it, so a choice made on an inactive
    /// row survives until that row is switched on.
    /// </summary>
    private readonly Dictionary<string, string> _chosenSource = new();

    //measurements an active recipe is computing over, keyed by recipe
    private readonly Dictionary<string, (int Current, int Total)> _running = new();
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
    /// instead of an empty list.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Read by the progress callback and at the end of Apply, which can outlive the component.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Null when the data table has no bundle open, which makes Reload and Apply do nothing.
    /// </summary>
    private string BundleId => DataTableService.Bundle?.Identifier;

    /// <summary>
    /// Builds the page by hand; sequence numbers continue through BuildToolbar (4–12) and
    /// BuildContent (14 onward), so each call site keeps one fixed number for Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", L["Image Lab Metrics"].Value);
        builder.AddComponentParameter(2, "HasTransparentBackground", true);
        builder.AddAttribute(3, "ToolbarItems", (RenderFragment)BuildToolbar);
        builder.AddAttribute(13, "Content", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ButtonGroup>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenElement(6, "button");
            group.AddAttribute(7, "class", "nav icon");
            // Reload is bound directly, so the refresh button re-reads recipes, activations,
            // sources and statuses.
            group.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            group.AddAttribute(9, "title", L["Refresh"].Value);
            group.AddAttribute(10, ScopeAttribute);
            group.OpenComponent<LucideIcon>(11);
            group.AddComponentParameter(12, "Name", "refresh-cw");
            group.CloseComponent();
            group.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows a spinner while loading, or an empty state when there are no recipes; otherwise it
    /// shows the list of rows.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "empty-state");
            builder.AddAttribute(16, ScopeAttribute);
            builder.OpenComponent<LucideIcon>(17);
            builder.AddComponentParameter(18, "Name", "loader-circle");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (_entries.Count == 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "empty-state");
            builder.AddAttribute(21, ScopeAttribute);
            builder.OpenComponent<LucideIcon>(22);
            builder.AddComponentParameter(23, "Name", "microscope");
            builder.CloseComponent();
            builder.AddMarkupContent(24, "\n");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, ScopeAttribute);
            builder.AddContent(27, L["No Image Lab recipes yet"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n");
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, ScopeAttribute);
            builder.AddContent(31, L["Build and save a recipe in the Image Lab. Each recipe switched on here adds its metrics as columns to the table."].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // This notice has no return: the rows still render below it, but Toggle refuses to switch
        // any recipe on while no source exists.
        if (_sources.Count == 0)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "notice");
            builder.AddAttribute(34, ScopeAttribute);
            builder.OpenComponent<LucideIcon>(35);
            builder.AddComponentParameter(36, "Name", "image-off");
            builder.AddComponentParameter(37, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(38, "\n");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, ScopeAttribute);
            builder.AddContent(41, L["No measurement in this table has an image or a height map, so recipes cannot run here."].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "recipes");
        builder.AddAttribute(44, ScopeAttribute);

        foreach (RecipeEntry entry in _entries)
        {
            // Built-in rows never have an activation, so their status is always null and they show
            // no details.
            ImageRecipeActivation activation = ActivationOf(entry);
            ImageRecipeActivationStatus status = activation?.Identifier != null
                ? _status.GetValueOrDefault(activation.Identifier)
                : null;
            // The row is running exactly while Apply holds its Key; progress is then the latest
            // (current, total) pair.
            bool running = _running.TryGetValue(entry.Key, out (int Current, int Total) progress);

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "recipe " + (activation != null ? "active" : ""));
            builder.AddAttribute(47, ScopeAttribute);
            // Keys the row so that Blazor matches rows by recipe, not position, when a reload
            // reorders or replaces entries.
            builder.SetKey(entry.Key);

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "recipe-main");
            builder.AddAttribute(50, ScopeAttribute);

            builder.OpenComponent<CorUI.Controls.Toggle>(51);
            // Checked follows the stored activation, not the click, so a toggle that Toggle
            // refuses or fails snaps back on the next render.
            builder.AddComponentParameter(52, "Checked", activation != null);
            builder.AddComponentParameter(53, "AriaLabel", NameOf(entry));
            builder.AddComponentParameter(54, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, (bool on) => Toggle(entry, on)));
            builder.CloseComponent();
            builder.AddMarkupContent(55, "\n");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "recipe-name");
            builder.AddAttribute(58, ScopeAttribute);
            if (entry.BuiltIn)
            {
                builder.OpenComponent<LucideIcon>(59);
                builder.AddComponentParameter(60, "Name", "lock");
                builder.AddComponentParameter(61, "Size", 12);
                builder.CloseComponent();
            }
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "name");
            builder.AddAttribute(64, "title",
                entry.BuiltIn ? L["Shipped with Zalralix; switching it on keeps a copy in your recipes"].Value : null);
            builder.AddAttribute(65, ScopeAttribute);
            builder.AddContent(66, NameOf(entry));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "steps");
            builder.AddAttribute(70, ScopeAttribute);
            // Counts only enabled steps: a recipe with three steps, one disabled, shows "2 steps".
            builder.AddContent(71, LocalizerPlural.Plural(L, entry.Recipe.Steps.Count(step => step.Enabled), "{0} step", "{0} steps"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "recipe-source");
            builder.AddAttribute(75, ScopeAttribute);
            builder.OpenComponent<OptionMenu<string>>(76);
            // The menu holds source ids; both templates turn an id into its label through
            // SourceLabel and the localizer.
            builder.AddComponentParameter(77, "Items", _sources.Select(source => source.Id));
            builder.AddComponentParameter(78, "Value", SourceOf(entry));
            builder.AddComponentParameter(79, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string id) => ChangeSource(entry, id)));
            builder.AddAttribute(80, "SelectedTemplate",
                (RenderFragment<string>)(id => label => label.AddContent(81, L[SourceLabel(id)].Value)));
            builder.AddAttribute(82, "ItemTemplate",
                (RenderFragment<string>)(id => label => label.AddContent(83, L[SourceLabel(id)].Value)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // While a recipe computes, its progress bar replaces the details block.
            if (running)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "recipe-progress");
                builder.AddAttribute(86, ScopeAttribute);
                builder.OpenElement(87, "progress");
                // Apply first stores (0, 0) until the measurement count arrives; the floor of 1
                // keeps the bar's max above zero in that moment.
                builder.AddAttribute(88, "max", Math.Max(progress.Total, 1));
                builder.AddAttribute(89, "value", progress.Current);
                builder.AddAttribute(90, ScopeAttribute);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n");
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, ScopeAttribute);
                // The plural form is chosen from the total, e.g. (3, 40) reads "3 of 40
                // measurements".
                builder.AddContent(94, LocalizerPlural.PluralFormat(L, progress.Total, "{0} of {1} measurement", "{0} of {1} measurements",
                    new object[] { progress.Current, progress.Total }));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (activation != null)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "recipe-details");
                builder.AddAttribute(97, ScopeAttribute);

                if (activation.Metrics.Count > 0)
                {
                    builder.OpenElement(98, "div");
                    builder.AddAttribute(99, "class", "columns");
                    builder.AddAttribute(100, ScopeAttribute);
                    foreach (ImageRecipeActivationMetric metric in activation.Metrics)
                    {
                        builder.OpenElement(101, "span");
                        builder.AddAttribute(102, "class", "column-chip");
                        builder.AddAttribute(103, ScopeAttribute);
                        builder.AddContent(104, metric.Label);
                        // The unit is appended in brackets only when present, e.g. label "Area"
                        // with unit "px" gives "Area [px]".
                        builder.AddContent(105, string.IsNullOrEmpty(metric.Unit) ? "" : " [" + metric.Unit + "]");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "hint");
                    builder.AddAttribute(108, ScopeAttribute);
                    builder.AddContent(109, L["The recipe produced no value on any measurement, so it adds no column."].Value);
                    builder.CloseElement();
                }

                if (status != null)
                {
                    builder.OpenElement(110, "span");
                    builder.AddAttribute(111, "class", "hint");
                    builder.AddAttribute(112, ScopeAttribute);
                    builder.AddContent(113, LocalizerPlural.Plural(L, status.Computed, "{0} measurement computed", "{0} measurements computed"));
                    builder.CloseElement();

                    if (status.Failed > 0)
                    {
                        builder.OpenElement(114, "span");
                        builder.AddAttribute(115, "class", "warning");
                        builder.AddAttribute(116, "title", status.MostFrequentError);
                        builder.AddAttribute(117, ScopeAttribute);
                        builder.OpenComponent<LucideIcon>(118);
                        builder.AddComponentParameter(119, "Name", "triangle-alert");
                        builder.AddComponentParameter(120, "Size", 13);
                        builder.CloseComponent();
                        builder.AddMarkupContent(121, "\n");
                        // Both forms are the same text, so only the count differs.
                        builder.AddContent(122, LocalizerPlural.Plural(L, status.Failed, "{0} without a value", "{0} without a value"));
                        builder.AddContent(123, " ");
                        // ErrorText rewrites one known service message; any other error is shown
                        // as it came.
                        builder.AddContent(124, status.MostFrequentError == null ? "" : "(" + ErrorText(status.MostFrequentError) + ")");
                        builder.CloseElement();
                    }

                    // Hidden when the recipe itself is stale, since the stale warning below
                    // already offers the same recompute button.
                    if (status.CalibrationChanged && !status.Stale)
                    {
                        builder.OpenElement(125, "span");
                        builder.AddAttribute(126, "class", "warning");
                        builder.AddAttribute(127, ScopeAttribute);
                        builder.OpenComponent<LucideIcon>(128);
                        builder.AddComponentParameter(129, "Name", "refresh-cw");
                        builder.AddComponentParameter(130, "Size", 13);
                        builder.CloseComponent();
                        builder.AddMarkupContent(131, "\n");
                        builder.AddContent(132, L["The image's calibration changed since it was applied; sizes keep the old unit until computed again."].Value);
                        builder.AddMarkupContent(133, "\n");
                        builder.OpenElement(134, "button");
                        builder.AddAttribute(135, "class", "link");
                        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apply(entry)));
                        builder.AddAttribute(137, ScopeAttribute);
                        builder.AddContent(138, L["Compute again"].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    if (status.Stale)
                    {
                        builder.OpenElement(139, "span");
                        builder.AddAttribute(140, "class", "warning");
                        builder.AddAttribute(141, ScopeAttribute);
                        builder.OpenComponent<LucideIcon>(142);
                        builder.AddComponentParameter(143, "Name", "refresh-cw");
                        builder.AddComponentParameter(144, "Size", 13);
                        builder.CloseComponent();
                        builder.AddMarkupContent(145, "\n");
                        builder.AddContent(146, L["The recipe changed since it was applied."].Value);
                        builder.AddMarkupContent(147, "\n");
                        builder.OpenElement(148, "button");
                        builder.AddAttribute(149, "class", "link");
                        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apply(entry)));
                        builder.AddAttribute(151, ScopeAttribute);
                        builder.AddContent(152, L["Compute again"].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The first render shows the spinner until this finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Reload();
    }

    /// <summary>
    /// Does not stop a running ApplyToBundle; it only makes its callbacks and the final Reload skip
    /// this component.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }

    private async Task Reload()
    {
        // Only shows the spinner while no rows exist yet, so reloading after a toggle keeps the
        // current list on screen.
        _loading = _entries.Count == 0;

        MeasurementBundle bundle = DataTableService.Bundle;
        // Without a bundle, the previous lists stay as they were and only the spinner is cleared.
        if (BundleId == null || bundle == null)
        {
            _loading = false;
            return;
        }

        List<ImageRecipe> saved = await RecipeService.GetRecipes();
        List<ImageRecipe> savedRecipes = saved.Where(recipe => recipe.Identifier != null).ToList();

        // A built-in recipe is hidden once a saved recipe carries its name, either raw or
        // localized; Apply saves the copy under the localized name, so switching a built-in on
        // replaces its row with the saved copy. Rows are sorted by display name, ignoring case in
        // the current culture.
        _entries = ImageLabBuiltInRecipes.All
            .Where(builtIn => savedRecipes.All(recipe => recipe.Name != builtIn.Name && recipe.Name != L[builtIn.Name].Value))
            .Select(builtIn => new RecipeEntry("builtin:" + builtIn.Name, builtIn, true))
            .Concat(savedRecipes.Select(recipe => new RecipeEntry(recipe.Identifier, recipe, false)))
            .OrderBy(NameOf, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        _activations = await AnalysisService.GetActivations(BundleId);
        _sources = await SourcesOf(bundle);

        // Statuses are fetched one by one, only for activations that have an Identifier, which is
        // the key the render loop looks them up by.
        _status.Clear();
        foreach (ImageRecipeActivation activation in _activations.Where(activation => activation.Identifier != null))
            _status[activation.Identifier] = await AnalysisService.GetStatus(activation);

        _loading = false;
        // Renders at once, because Reload also runs inside Apply and Toggle before their event
        // callbacks finish.
        StateHasChanged();
    }

    /// <summary>Every image the table can show, across its first measurements not yet known from an earlier one.</summary>
    private async Task<List<ImageLabSource>> SourcesOf(MeasurementBundle bundle)
    {
        // Reads only the first 200 measurements in sorted order, so images found only in later
        // measurements are not offered. The first source seen with a given Id wins.
        List<ImageLabSource> sources = new();

        await foreach (CompactMeasurement measurement in MeasurementService
            .GetSortedMeasurements(bundle, null, skip: 0, limit: 200).WithCancellation(default))
        {
            foreach (ImageLabSource source in ImageLabImageLoader.DescribeSources(measurement, bundle)
                .Where(source => sources.All(known => known.Id != source.Id)))
                sources.Add(source);
        }

        return sources;
    }

    /// <summary>
    /// Built-in names are localization keys; saved names are shown as stored.
    /// </summary>
    private string NameOf(RecipeEntry entry)
        => entry.BuiltIn ? L[entry.Recipe.Name].Value : entry.Recipe.Name;

    /// <summary>
    /// Built-ins are never matched, because their activation belongs to the saved copy that Apply
    /// creates.
    /// </summary>
    private ImageRecipeActivation ActivationOf(RecipeEntry entry)
        => entry.BuiltIn ? null : _activations.FirstOrDefault(activation => activation.RecipeId == entry.Recipe.Identifier);

    /// <summary>
    /// Priority: the menu choice for this row, then the source of its activation, then the first
    /// known source, then "". An inactive row with no choice therefore shows the first source found
    /// in the table.
    /// </summary>
    private string SourceOf(RecipeEntry entry)
        => _chosenSource.GetValueOrDefault(entry.Key)
            ?? ActivationOf(entry)?.SourceId
            ?? _sources.FirstOrDefault()?.Id
            ?? "";

    /// <summary>
    /// Falls back to the label stored on an activation when its source no longer appears in the
    /// table, and only then to "No image".
    /// </summary>
    private string SourceLabel(string id)
        => _sources.FirstOrDefault(source => source.Id == id)?.Label
            ?? _activations.FirstOrDefault(activation => activation.SourceId == id)?.SourceLabel
            ?? L["No image"];

    private string ErrorText(string error)
        => error == "Image source not present" ? L["no such image"].Value : error;

    /// <summary>
    /// A row that is running, or a switch-on when no source exists, is refused; StateHasChanged
    /// re-renders so the toggle returns to the stored state. Switching off a built-in row does
    /// nothing, because it has no activation identifier.
    /// </summary>
    private async Task Toggle(RecipeEntry entry, bool on)
    {
        if (_running.ContainsKey(entry.Key) || (on && _sources.Count == 0))
        {
            StateHasChanged();
            return;
        }

        if (on)
        {
            await Apply(entry);
            return;
        }

        string identifier = ActivationOf(entry)?.Identifier;
        if (identifier != null)
        {
            // Removing the activation drops its columns; Refresh tells the measurement table to
            // re-read before this page reloads its own state.
            await AnalysisService.RemoveActivation(identifier);
            Refresh();
            await Reload();
        }
    }

    private async Task ChangeSource(RecipeEntry entry, string sourceId)
    {
        // A recipe already computing keeps its source. Re-rendering puts the menu back.
        if (_running.ContainsKey(entry.Key))
        {
            StateHasChanged();
            return;
        }

        // Stored before the activation check, so an inactive row keeps the choice for when it is
        // later switched on.
        _chosenSource[entry.Key] = sourceId;
        ImageRecipeActivation activation = ActivationOf(entry);

        // Only an active recipe whose source actually differs is recomputed; choosing the same
        // source again does nothing.
        if (activation != null && activation.SourceId != sourceId)
            await Apply(entry);
    }

    private async Task Apply(RecipeEntry entry)
    {
        string bundleId = BundleId;
        if (bundleId == null)
            return;

        // If the chosen id is not among the table's current sources, Apply returns without a
        // message and without marking the row running.
        ImageLabSource source = _sources.FirstOrDefault(l => l.Id == SourceOf(entry));
        if (source == null)
            return;

        // Marked running before anything is awaited, so Toggle turns a second click away.
        _running[entry.Key] = (0, 0);
        StateHasChanged();

        try
        {
            // The total comes from the full measurement count; progress callbacks later replace it
            // with the analysis's own numbers.
            _running[entry.Key] = (0, DataTableService.Bundle == null ? 0 : await MeasurementService.GetMeasurementCount(DataTableService.Bundle));
            StateHasChanged();

            // A built-in recipe is saved as a new recipe under its localized name, with its steps
            // copied field by field, and the saved result is what gets applied; a saved recipe is
            // applied as it is.
            ImageRecipe recipe = entry.BuiltIn
                ? await RecipeService.SaveRecipe(new ImageRecipe
                {
                    Name = NameOf(entry),
                    Steps = entry.Recipe.Steps.Select(step => new ImageRecipeStep
                    {
                        TypeId = step.TypeId,
                        Enabled = step.Enabled,
                        ParametersJson = step.ParametersJson
                    }).ToList()
                })
                : entry.Recipe;

            // The callback can arrive outside the renderer's context, so each update goes through
            // InvokeAsync; the update is not awaited, and none is queued once the component is
            // disposed.
            await AnalysisService.ApplyToBundle(recipe, bundleId, source,
                (int current, int total) =>
                {
                    if (!_disposed)
                        InvokeAsync(() =>
                        {
                            _running[entry.Key] = (current, total);
                            StateHasChanged();
                        });
                });
        }
        catch (Exception ex)
        {
            // Messages meant for the user are localized; any other exception shows its raw
            // message.
            await AlertService.ShowError(L["Image Lab"].Value,
                ex is Zalralix.Services.UserMessageException userMessage ? userMessage.Text.Localize(L) : ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the row never stays stuck in the running
            // state.
            _running.Remove(entry.Key);
        }

        // Runs even after a failure, since part of the bundle may already hold new values.
        MeasurementService.NotifyBundleMeasurementsChanged(bundleId);

        if (!_disposed)
            await Reload();
    }

    /// <summary>
    /// Tells the measurement table to re-read the current bundle; does nothing when no bundle is
    /// open.
    /// </summary>
    private void Refresh()
    {
        if (BundleId != null)
            MeasurementService.NotifyBundleMeasurementsChanged(BundleId);
    }
}
