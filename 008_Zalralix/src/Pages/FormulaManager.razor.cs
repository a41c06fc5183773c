/*
 * Provides a page for editing one bundle's formula columns and row rules. Load reads the bundle's
 * stored links through FormulaService, resolves each one to its column or rule, and wraps it in an
 * item object that holds editable display text, validation results, editor diagnostics and preview
 * values. Each reload compiles a FormulaSet from the columns and the bundle's non-formula metrics,
 * and its alias table drives conversion between stored and display text, validation, completions
 * and the insert menu. Typed edits update the display text at once and, when valid, are saved
 * after a short debounce. Previews evaluate up to three sorted measurements, and a hand-built
 * render tree shares one expanded item and one rename field between columns and rules.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Components;
using Zalralix.Components.Ai;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Schema;
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;

namespace Zalralix.Pages;

/// <summary>
/// The page implements IDisposable so that the OnFormulasChanged handler, which is added after the
/// first render, can be removed again when the component is torn down.
/// </summary>
[Route("/formula-manager")]
public class FormulaManager : ZalralixWindow, IDisposable
{
   public override int Width { get; set; } = 780;
   public override int Height { get; set; } = 900;

   [Inject] IStringLocalizer<Global> L { get; set; } = default!;
   [Inject] IDataTableService DataTableService { get; set; } = default!;
   [Inject] IFormulaService FormulaService { get; set; } = default!;
   [Inject] IFormulaContextService FormulaContextService { get; set; } = default!;
   [Inject] IMeasurementService MeasurementService { get; set; } = default!;
   [Inject] IJSRuntime Js { get; set; } = default!;
   [Inject] Zalralix.Services.Provenance.IProvenanceSource Provenance { get; set; } = default!;

   /// <summary>
   /// Delay for the debounced live save. Edits that arrive less than 150 ms apart collapse into one
   /// save. For example, five keystrokes 100 ms apart produce a single save 150 ms after the last
   /// one.
   /// </summary>
   const int LiveSaveDelayMs = 150;

   /// <summary>
   /// Swatch choices for both color rules and row rules. Palette[0] is the default color for new
   /// entries. A swatch is marked selected by exact string equality with the stored color.
   /// </summary>
   static readonly string[] Palette = ["#ff3b30", "#ff9500", "#ffcc00", "#34c759", "#007aff", "#af52de", "#8e8e93"];
   /// <summary>
   /// Function names offered at the top level of completion. Each is inserted with an opening
   /// parenthesis already appended.
   /// </summary>
   static readonly string[] FormulaFunctions = ["abs", "round", "sqrt", "min", "max", "pow", "floor", "ceil", "exp", "log", "log10"];
   /// <summary>
   /// Member names offered by completion after "stats.&lt;metric&gt;.".
   /// </summary>
   static readonly string[] StatisticNames = ["avg", "min", "max", "sum", "count"];
   /// <summary>
   /// Choices for the result-type menu, shown in this order.
   /// </summary>
   static readonly FormulaResultType[] ResultTypes = [FormulaResultType.Number, FormulaResultType.Boolean, FormulaResultType.Text];

   /// <summary>
   /// Replaced as a whole list only in Load. Edit handlers mutate the Column and Stored objects
   /// inside the items in place.
   /// </summary>
   List<BundleFormulaItem> _columns = [];
   List<BundleRuleItem> _rules = [];
   /// <summary>
   /// Filled once after the first render and reused by every preview update and by the sample
   /// values shown in completions.
   /// </summary>
   List<CompactMeasurement> _previewMeasurements = [];
   /// <summary>
   /// Shared by columns and rules, so at most one item of either kind is expanded at a time; it is
   /// matched by identifier.
   /// </summary>
   string? _expandedId;
   /// <summary>
   /// Identifier of the item whose name is shown as a text input. It is cleared on change or blur,
   /// which returns the name to a plain label.
   /// </summary>
   string? _editingNameId;
   ElementReference? _renameInput;
   /// <summary>
   /// Stays null until Load has run with a bundle. Edit handlers use null-conditional access, so
   /// before that they neither validate nor save.
   /// </summary>
   FormulaSet? _validationSet;
   /// <summary>
   /// The exact delegate instance that was subscribed is kept so that Dispose can unsubscribe the
   /// same one.
   /// </summary>
   Action? _onFormulasChanged;
   /// <summary>
   /// Built lazily from the first preview measurement and then reused by MetricCompletions for the
   /// annotations.
   /// </summary>
   Dictionary<string, object?>? _sampleRow;

   /// <summary>
   /// Null when no bundle is open. Most actions return early in that case.
   /// </summary>
   string? BundleId => DataTableService.Bundle?.Identifier;

   /// <summary>
   /// Subscription and loading happen after the first render, not during initialization. The focus
   /// call runs after every render.
   /// </summary>
   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      if (firstRender)
      {
         // The handler routes through InvokeAsync, so Load runs on the renderer's dispatcher
         // regardless of which thread raises the event.
         _onFormulasChanged = () => InvokeAsync(Load);
         FormulaService.OnFormulasChanged += _onFormulasChanged;
         // Preview measurements are loaded before Load, because Load ends in UpdatePreviews, which
         // returns early when there are no measurements.
         await LoadPreviewMeasurements();
         await Load();
      }

      // This runs after every render in which a rename input is open and its element reference has
      // been captured. It moves focus into the input and selects its text through the JS helper.
      if (_editingNameId != null && _renameInput is { } input)
         await Js.InvokeVoidAsync("zalralixDom.focusAndSelect", input);
   }

   /// <summary>
   /// Rebuilds both item lists from storage, then recomputes validation, diagnostics and previews,
   /// and finally requests a render. It does nothing without a bundle.
   /// </summary>
   async Task Load()
   {
      if (BundleId == null)
         return;

      // Columns are fetched one at a time in stored order. A link whose column lookup returns null
      // is dropped from the list.
      var storedColumns = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
      var columns = new List<BundleFormulaItem>();
      foreach (var stored in storedColumns)
      {
         var column = await FormulaService.GetFormulaColumn(stored.FormulaColumnId);
         if (column != null)
            columns.Add(new BundleFormulaItem { Column = column, Stored = stored });
      }

      // Row rules follow the same pattern: stored links first, then each rule. Links whose rule is
      // null are skipped.
      var storedRules = await FormulaService.GetStoredRowRulesForBundle(BundleId);
      var rules = new List<BundleRuleItem>();
      foreach (var stored in storedRules)
      {
         var rule = await FormulaService.GetRowRule(stored.RowRuleId);
         if (rule != null)
            rules.Add(new BundleRuleItem { Rule = rule, Stored = stored });
      }

      // The old lists are kept so that RebuildValidation can reuse display text that the user
      // typed for items whose stored text has not changed.
      var previousColumns = _columns;
      var previousRules = _rules;
      _columns = columns;
      _rules = rules;

      // This must run after _columns is replaced, because the FormulaSet is compiled from the new
      // column list.
      RebuildValidation(previousColumns, previousRules);
      await UpdatePreviews();
      StateHasChanged();
   }

   /// <summary>
   /// Fetches up to three measurements in the order of GetSortedMeasurements, without a filter. The
   /// list is reset first, so a second call does not append duplicates.
   /// </summary>
   async Task LoadPreviewMeasurements()
   {
      if (DataTableService.Bundle == null)
         return;

      _previewMeasurements = [];
      await foreach (var measurement in MeasurementService.GetSortedMeasurements(DataTableService.Bundle, null, limit: 3))
         _previewMeasurements.Add(measurement);
   }

   /// <summary>
   /// Bundle meta entries plus every metric whose category is not "formula". Formula columns reach
   /// FormulaSet.Compile through its separate column list, not through this one. The result is
   /// empty without a bundle.
   /// </summary>
   IEnumerable<Metric> RealMetrics()
   {
      var bundle = DataTableService.Bundle;
      return bundle == null
         ? []
         : bundle.Meta.Concat(bundle.Metrics.Where(metric => metric.Category != "formula"));
   }

   /// <summary>
   /// Recompiles the FormulaSet and refreshes every item's display texts, validations and
   /// diagnostics. Validation always runs on display text, which uses aliases.
   /// </summary>
   void RebuildValidation(List<BundleFormulaItem> previousColumns, List<BundleRuleItem> previousRules)
   {
      // The compiled set supplies the alias table that all conversions, completions and the insert
      // menu use until the next rebuild.
      _validationSet = FormulaSet.Compile(_columns.Select(item => item.Column).ToList(), RealMetrics());
      var aliases = _validationSet.Aliases;

      foreach (var item in _columns)
      {
         var previous = previousColumns.FirstOrDefault(entry => entry.Identifier == item.Identifier);
         // Previous display text is reused only when the stored formula is unchanged. For example,
         // if the user typed "gloss*haze", a save followed by a reload keeps exactly that text
         // instead of a regenerated form of the stored string.
         item.DisplayFormula = previous != null && previous.Column.Formula == item.Column.Formula
            ? previous.DisplayFormula
            : FormulaIdentifiers.ToDisplay(item.Column.Formula, aliases);

         // The condition list is rebuilt from scratch, so its indices line up one to one with
         // Column.ColorRules.
         item.DisplayColorConditions.Clear();
         for (var index = 0; index < item.Column.ColorRules.Count; index++)
         {
            var condition = item.Column.ColorRules[index].Condition;
            // Reuse requires that the same index exists in both previous lists and that the stored
            // condition is identical. Any other case converts the stored condition afresh.
            var reusable = previous != null
               && index < previous.Column.ColorRules.Count
               && index < previous.DisplayColorConditions.Count
               && previous.Column.ColorRules[index].Condition == condition;
            item.DisplayColorConditions.Add(reusable
               ? previous!.DisplayColorConditions[index]
               : FormulaIdentifiers.ToDisplay(condition, aliases));
         }

         // Item-level validation and diagnostics are replaced wholesale, so stale errors from the
         // previous load do not survive.
         item.Validation = _validationSet.Validate(item.DisplayFormula);
         item.Diagnostics = Diagnose(item.DisplayFormula, item.Validation);
         // These two lists are cleared and then refilled in the same order as
         // DisplayColorConditions. Index i in each list refers to color rule i.
         item.ColorRuleValidations.Clear();
         item.ColorRuleDiagnostics.Clear();
         foreach (var condition in item.DisplayColorConditions)
         {
            // Color conditions may use the "value" variable, which refers to the column's computed
            // result. Main formulas and row rules are validated without it.
            var validation = _validationSet.Validate(condition, allowValueVariable: true);
            item.ColorRuleValidations.Add(validation);
            item.ColorRuleDiagnostics.Add(Diagnose(condition, validation));
         }
      }

      // Row rules reuse their previous display condition under the same rule as columns, but they
      // have no sub-lists to rebuild.
      foreach (var item in _rules)
      {
         var previous = previousRules.FirstOrDefault(entry => entry.Identifier == item.Identifier);
         item.DisplayCondition = previous != null && previous.Rule.Condition == item.Rule.Condition
            ? previous.DisplayCondition
            : FormulaIdentifiers.ToDisplay(item.Rule.Condition, aliases);
         item.Validation = _validationSet.Validate(item.DisplayCondition);
         item.Diagnostics = Diagnose(item.DisplayCondition, item.Validation);
      }
   }

   /// <summary>
   /// Converts a validation result into editor markers. A valid or missing result yields no
   /// markers, a parse error yields exactly one, and otherwise there is one marker per unknown
   /// identifier that can be located in the text.
   /// </summary>
   IReadOnlyList<EditorDiagnostic> Diagnose(string text, FormulaValidationResult? validation)
   {
      if (validation == null || validation.IsValid)
         return [];

      // A parse error takes precedence. Its own line and column are passed through, and unknown
      // identifiers are not reported alongside it.
      if (validation.Error is { } parseError)
         return [new EditorDiagnostic(parseError.Line, parseError.Column, parseError.Message)];

      var diagnostics = new List<EditorDiagnostic>();
      // Duplicates are removed so that a repeated name produces one marker. Names with no
      // standalone match in the text are skipped without a marker.
      foreach (var unknown in validation.UnknownIdentifiers.Distinct())
      {
         var position = FindWord(text, unknown);
         if (position < 0)
            continue;
         diagnostics.Add(new EditorDiagnostic(1, position + 1, L["Unknown identifiers: {0}", unknown]));
      }

      return diagnostics;
   }

   /// <summary>
   /// Returns the index of the first standalone occurrence of word, or -1 if there is none. For
   /// "a.gloss + gloss" and "gloss", index 2 is rejected because a '.' precedes it, and index 10 is
   /// accepted with a space before it and the end of the text after it.
   /// </summary>
   static int FindWord(string text, string word)
   {
      for (var position = text.IndexOf(word, StringComparison.Ordinal); position >= 0; position = text.IndexOf(word, position + 1, StringComparison.Ordinal))
      {
         var before = position == 0 ? ' ' : text[position - 1];
         var after = position + word.Length < text.Length ? text[position + word.Length] : ' ';
         // Text boundaries count as spaces. A preceding '.' rejects the match, so member access
         // such as ref.gloss is not flagged. A word character on either side rejects partial
         // matches such as "glossy".
         if (!IsWordCharacter(before) && before != '.' && !IsWordCharacter(after))
            return position;
      }

      return -1;
   }

   /// <summary>
   /// ASCII letters and digits plus underscore only. Non-ASCII letters therefore end a word both
   /// here and during completion scanning.
   /// </summary>
   static bool IsWordCharacter(char character) => char.IsAsciiLetterOrDigit(character) || character == '_';

   /// <summary>
   /// Recomputes each column's preview list from the preview measurements. Nothing is cleared when
   /// there is no bundle or no measurement, so previous previews stay in place in that case.
   /// </summary>
   async Task UpdatePreviews()
   {
      var bundle = DataTableService.Bundle;
      if (bundle == null || _previewMeasurements.Count == 0)
         return;

      // The context is built from the current in-memory columns, so previews reflect unsaved state
      // as well as saved state.
      var context = await FormulaContextService.BuildContext(bundle, _columns.Select(item => item.Column).ToList(), []);
      // Each measurement is evaluated once for all columns, and the results are then distributed
      // per column below.
      var previewRows = _previewMeasurements
         .Select(measurement => (Measurement: measurement, Evaluation: context.EvaluateRow(measurement)))
         .ToList();

      foreach (var item in _columns)
      {
         item.Preview.Clear();
         // The compiled column is matched by MetricId and is needed only to resolve the color
         // rule. A column without a match gets previews with no color.
         var compiled = context.Set.Columns.FirstOrDefault(column => column.Column.MetricId == item.Column.MetricId);
         foreach (var (measurement, evaluation) in previewRows)
         {
            // Rows that produced no result for this column are skipped, so a preview can contain
            // fewer than three entries.
            if (evaluation.Results.GetValueOrDefault(item.Column.MetricId) is not { } cell)
               continue;

            // The row label prefers the "Meta_Index" meta value and falls back to the
            // measurement's Index. For example, Index 7 without meta becomes "#7".
            var reference = measurement.GetMetaFor("Meta_Index")?.ToString() ?? measurement.Index.ToString();
            var (label, text, tooltip) = FormatPreview("#" + reference, cell, item.Column);
            var color = compiled == null ? null : evaluation.ResolveColor(compiled);
            item.Preview.Add((label, text, tooltip, color));
         }
      }
   }

   (string Label, string Text, string? Tooltip) FormatPreview(string label, FormulaCellResult result, FormulaColumn column)
   {
      // Precedence: an error shows "⚠" with the message as tooltip, then missing references show
      // "–" with the described list, and only then is a value formatted.
      if (result.Error != null)
         return (label, "⚠", result.Error);

      if (result.MissingReferences.Count > 0)
         return (label, "–", L["Missing values: {0}", DataTableService.DescribeMissingReferences(result.MissingReferences)]);

      // Doubles use fixed-point notation in the invariant culture with the column's decimal
      // places, default 2, so 3.14159 becomes "3.14". Booleans become check or cross marks, and
      // anything else uses ToString, with null giving an empty string.
      string text = result.Value switch
      {
         double numeric => numeric.ToString("F" + (column.DecimalPlaces ?? 2), System.Globalization.CultureInfo.InvariantCulture),
         bool flag => flag ? "✓" : "✗",
         var value => value?.ToString() ?? ""
      };

      return (label, text, null);
   }

   /// <summary>
   /// Text shown under an editor. It follows the same precedence as Diagnose, but it lists every
   /// unknown identifier, repeats included, instead of locating them.
   /// </summary>
   string? ValidationMessage(FormulaValidationResult? validation)
   {
      if (validation == null || validation.IsValid)
         return null;
      if (validation.Error != null)
         return L["Syntax error at {0}:{1}: {2}", validation.Error.Line, validation.Error.Column, validation.Error.Message];
      return L["Unknown identifiers: {0}", string.Join(", ", validation.UnknownIdentifiers)];
   }

   /// <summary>
   /// Any result type other than Boolean or Text falls through to the Number label.
   /// </summary>
   string ResultTypeLabel(FormulaResultType resultType) => resultType switch
   {
      FormulaResultType.Boolean => L["Yes/No"],
      FormulaResultType.Text => L["Text"],
      _ => L["Number"]
   };

   /// <summary>
   /// Metrics that can be referenced in a formula, as (display name, identifier) pairs:
   /// every computable bundle metric and every formula column other than the one being edited.
   /// </summary>
   IEnumerable<(string DisplayName, string Alias)> InsertableMetrics(BundleFormulaItem current)
   {
      // The enumeration is lazy and yields nothing until a FormulaSet exists. Real metrics come
      // first, then the other formula columns.
      if (_validationSet == null)
         yield break;

      foreach (var metric in RealMetrics().Where(IsComputable))
      {
         // Metrics without an alias in the current set are left out, since they could not be
         // written in a formula.
         var alias = _validationSet.Aliases.GetAlias(metric.MetricId);
         if (alias != null)
            yield return (MetricDisplayNames.DisplayName(metric), alias);
      }

      // The column being edited is excluded, so it is never offered as a reference to itself.
      foreach (var item in _columns.Where(item => item.Identifier != current.Identifier))
      {
         var alias = _validationSet.Aliases.GetAlias(item.Column.MetricId);
         if (alias != null)
            yield return (item.Column.Name, alias);
      }
   }

   /// <summary>
   /// Metrics of String or Point data type are excluded from completion and from the insert menu.
   /// All other data types count as computable.
   /// </summary>
   static bool IsComputable(Metric metric) => metric.DataType is not (DataTypes.String or DataTypes.Point);

   /// <summary>
   /// Returns the start offset of the word under the cursor together with matching candidates. The
   /// editor replaces text from that offset to the cursor with the chosen item.
   /// </summary>
   Task<(int From, List<ScriptCompletionItem> Items)> CompleteFormula(string? currentId, string doc, int position, bool allowValue)
   {
      // Clamping keeps a stale cursor position from indexing outside the document.
      position = Math.Clamp(position, 0, doc.Length);
      var start = position;
      // Walks back over word characters, so with "ref.gl" and the cursor at 6, start becomes 4.
      while (start > 0 && IsWordCharacter(doc[start - 1]))
         start--;

      var items = new List<ScriptCompletionItem>();
      // The accessor is the word directly before a '.' that precedes the cursor word. In "ref.gl"
      // it is "ref"; in "gloss + ha" it is null.
      var accessor = start > 0 && doc[start - 1] == '.' ? WordBefore(doc, start - 1) : null;

      // After "ref." or "stats." only real metrics are offered. Formula columns are not listed
      // here.
      if (accessor is "ref" or "stats")
      {
         items.AddRange(MetricCompletions());
      }
      else if (accessor != null && start - 1 - accessor.Length > 0 && doc[start - 2 - accessor.Length] == '.' && WordBefore(doc, start - 2 - accessor.Length) == "stats")
      {
         // This branch handles "stats.<metric>.". For "stats.gloss.av" with the cursor at 14:
         // start is 12, the accessor is "gloss", the character at 5 is '.', and the word before it
         // is "stats", so the statistic names are offered.
         foreach (var name in StatisticNames)
            items.Add(new ScriptCompletionItem(name, name, "property"));
      }
      else if (accessor == null)
      {
         // At top level the candidates are metrics, other formula columns by alias, functions and
         // the ref and stats keywords. After any other accessor the list stays empty.
         items.AddRange(MetricCompletions());
         // Row rules pass a null currentId, so every formula column is offered. A column's own
         // editor passes its identifier, which leaves that column out.
         foreach (var item in _columns.Where(item => item.Identifier != currentId))
         {
            var alias = _validationSet?.Aliases.GetAlias(item.Column.MetricId);
            if (alias != null)
               items.Add(new ScriptCompletionItem(alias, alias, "field", L["Formula column {0}", item.Column.Name]));
         }

         foreach (var name in FormulaFunctions)
            items.Add(new ScriptCompletionItem(name, name + "(", "method"));
         items.Add(new ScriptCompletionItem("ref", "ref.", "keyword", L["Value of the active reference"]));
         items.Add(new ScriptCompletionItem("stats", "stats.", "keyword", L["Statistics of the table"]));
         // "value" is offered only for color conditions, which are the only texts validated with
         // the value variable allowed.
         if (allowValue)
            items.Add(new ScriptCompletionItem("value", "value", "keyword", L["The computed value of this column"]));
      }

      // No filtering by prefix happens here. The word start and the full candidate list are
      // returned as an already completed task.
      return Task.FromResult((start, items));
   }

   /// <summary>
   /// Returns the run of word characters that ends at end, or null if the character before end is
   /// not a word character. For example, WordBefore("stats.gloss", 5) returns "stats".
   /// </summary>
   static string? WordBefore(string doc, int end)
   {
      var start = end;
      while (start > 0 && IsWordCharacter(doc[start - 1]))
         start--;
      return start < end ? doc[start..end] : null;
   }

   /// <summary>
   /// Computable metrics as completion entries, each annotated with its unit and the value
   /// of the first preview measurement.
   /// </summary>
   IEnumerable<ScriptCompletionItem> MetricCompletions()
   {
      // Yields nothing before a FormulaSet exists. The sample row is built on first use and reused
      // for later completions; with no preview measurement it is an empty dictionary.
      if (_validationSet == null)
         yield break;

      _sampleRow ??= _previewMeasurements.Count > 0
         ? (Dictionary<string, object?>)FormulaBundleContext.BuildRowValues(_previewMeasurements[0])
         : [];

      foreach (var metric in RealMetrics().Where(IsComputable))
      {
         var alias = _validationSet.Aliases.GetAlias(metric.MetricId);
         if (alias == null)
            continue;

         // The detail text is the display name, then the unit in brackets when one is set, then
         // the sample value.
         var detail = MetricDisplayNames.DisplayName(metric);
         if (!string.IsNullOrEmpty(metric.Unit))
            detail = detail + " [" + metric.Unit + "]";
         // Only scalar sample values are appended: strings, or values that are not enumerable.
         // Doubles use four significant digits in the current culture, so 12.34567 shows as
         // "12.35".
         if (_sampleRow.GetValueOrDefault(metric.MetricId) is { } value && (value is string || value is not System.Collections.IEnumerable))
            detail = detail + " · " + (value is double number ? number.ToString("G4", System.Globalization.CultureInfo.CurrentCulture) : value.ToString());
         yield return new ScriptCompletionItem(alias, alias, "field", detail);
      }
   }

   /// <summary>
   /// Metrics whose DisplayMode is absent or equal to its default value. These are the chips
   /// offered as row-rule targets.
   /// </summary>
   IEnumerable<Metric> TargetableMetrics() => DataTableService.GetMetrics().Where(metric => metric.DisplayMode.GetValueOrDefault() == default);

   /// <summary>
   /// Creates a column with a localized default name and a Number result type, then appends an
   /// active link to the bundle's stored list. _columns is not changed here; only Load replaces it.
   /// </summary>
   async Task AddColumn()
   {
      if (BundleId == null)
         return;

      var column = new FormulaColumn { Name = L["New formula"], ResultType = FormulaResultType.Number };
      var created = await FormulaService.CreateFormulaColumn(column);
      // Without an identifier no link can be stored, so the method stops after the create call.
      if (created.Identifier == null)
         return;

      // The stored list is read fresh instead of being taken from _columns, so links that Load
      // skipped are kept.
      var stored = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
      stored.Add(new StoredFormulaColumn { FormulaColumnId = created.Identifier, IsActive = true });
      await FormulaService.UpdateStoredFormulaColumnsForBundle(BundleId, stored);
      // The new column is marked expanded, so it opens as soon as an item with that identifier is
      // rendered.
      _expandedId = created.Identifier;
   }

   /// <summary>
   /// Removes only the bundle's link to the column by rewriting the stored list. No delete call is
   /// made for the column itself.
   /// </summary>
   async Task RemoveColumn(BundleFormulaItem item)
   {
      if (BundleId == null || item.Identifier == null)
         return;

      var stored = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
      stored.RemoveAll(entry => entry.FormulaColumnId == item.Identifier);
      await FormulaService.UpdateStoredFormulaColumnsForBundle(BundleId, stored);
   }

   /// <summary>
   /// Setting IsActive writes through to the item's Stored entry. The list written back is built
   /// from _columns, so links whose column did not load in Load are not part of it.
   /// </summary>
   async Task ToggleColumnActive(BundleFormulaItem item, bool isActive)
   {
      if (BundleId == null)
         return;

      item.IsActive = isActive;
      await FormulaService.UpdateStoredFormulaColumnsForBundle(BundleId, _columns.Select(entry => entry.Stored).ToList());
   }

   /// <summary>
   /// Persists the Column object exactly as it is. Display text is not converted here;
   /// SaveColumnTexts does that before calling this method.
   /// </summary>
   async Task SaveColumn(BundleFormulaItem item)
   {
      await FormulaService.UpdateFormulaColumn(item.Column);
   }

   /// <summary>
   /// Runs on every editor change. The display text and diagnostics update at once, so the editor
   /// shows errors live while the stored formula stays unchanged.
   /// </summary>
   void OnFormulaEdited(BundleFormulaItem item, string text)
   {
      item.DisplayFormula = text;
      item.Validation = _validationSet?.Validate(text);
      item.Diagnostics = Diagnose(text, item.Validation);

      // Only valid text is scheduled for saving. Invalid text remains display-only until it
      // becomes valid again or the page reloads.
      if (item.Validation is { IsValid: true })
         ScheduleSave(item);
   }

   /// <summary>
   /// Like OnFormulaEdited, but for one color condition identified by index. The parallel lists are
   /// padded so that the index is always valid.
   /// </summary>
   void OnColorConditionEdited(BundleFormulaItem item, int index, string text)
   {
      // Padding with empty strings covers an index past the end of the display list, for example a
      // rule added since the last rebuild.
      while (item.DisplayColorConditions.Count <= index)
         item.DisplayColorConditions.Add("");

      item.DisplayColorConditions[index] = text;
      var validation = _validationSet?.Validate(text, allowValueVariable: true);
      // Missing validations are padded with valid placeholder results and empty diagnostics,
      // keeping both lists the same length.
      while (item.ColorRuleValidations.Count <= index)
      {
         item.ColorRuleValidations.Add(new FormulaValidationResult(true, null, []));
         item.ColorRuleDiagnostics.Add([]);
      }
      // When no FormulaSet exists the earlier validation is kept, while the diagnostics become
      // empty because Diagnose returns none for null.
      if (validation != null)
         item.ColorRuleValidations[index] = validation;
      item.ColorRuleDiagnostics[index] = Diagnose(text, validation);

      if (validation is { IsValid: true })
         ScheduleSave(item);
   }

   /// <summary>
   /// Debounced auto-save while the user is typing into the editor.
   /// </summary>
   void ScheduleSave(BundleFormulaItem item)
   {
      // Debounce: each new edit cancels the pending delay of the previous one for the same item,
      // so only the last edit within 150 ms reaches SaveColumnTexts.
      item.PendingSave?.Cancel();
      var pending = new CancellationTokenSource();
      item.PendingSave = pending;

      // The save runs through InvokeAsync on the renderer's dispatcher. Its task is discarded, so
      // an exception thrown by the save is not observed here.
      _ = InvokeAsync(async () =>
      {
         try
         {
            await Task.Delay(LiveSaveDelayMs, pending.Token);
         }
         catch (TaskCanceledException)
         {
            // A cancelled delay means a newer edit has replaced this one, so this run ends without
            // saving.
            return;
         }

         await SaveColumnTexts(item);
      });
   }

   /// <summary>
   /// Converts all display texts back to stored form with the current aliases and saves the column.
   /// Without a FormulaSet nothing happens.
   /// </summary>
   async Task SaveColumnTexts(BundleFormulaItem item)
   {
      if (_validationSet == null)
         return;

      var aliases = _validationSet.Aliases;
      item.Column.Formula = FormulaIdentifiers.ToStored(item.DisplayFormula, aliases);
      // Only indices present in both lists are converted. A rule without display text keeps its
      // stored condition.
      for (var index = 0; index < item.Column.ColorRules.Count && index < item.DisplayColorConditions.Count; index++)
         item.Column.ColorRules[index].Condition = FormulaIdentifiers.ToStored(item.DisplayColorConditions[index], aliases);

      await SaveColumn(item);
   }

   /// <summary>
   /// Falls back to the stored condition when there is no display text for the rule yet.
   /// </summary>
   string ColorConditionText(BundleFormulaItem item, int index) => item.DisplayColorConditions.ElementAtOrDefault(index) ?? item.Column.ColorRules[index].Condition;

   /// <summary>
   /// Falls back to an empty list when no diagnostics exist yet for that rule index.
   /// </summary>
   IReadOnlyList<EditorDiagnostic> ColorConditionDiagnostics(BundleFormulaItem item, int index) => item.ColorRuleDiagnostics.ElementAtOrDefault(index) ?? [];

   /// <summary>
   /// Appends the rule and an empty display condition together, so the two lists stay aligned by
   /// index. The new rule starts with the first palette color.
   /// </summary>
   async Task AddColorRule(BundleFormulaItem item)
   {
      item.Column.ColorRules.Add(new FormulaColorRule { Color = Palette[0] });
      item.DisplayColorConditions.Add("");
      await SaveColumnTexts(item);
   }

   /// <summary>
   /// Removes the rule and its display text at the same index, so later rules keep matching their
   /// display texts.
   /// </summary>
   async Task RemoveColorRule(BundleFormulaItem item, int index)
   {
      item.Column.ColorRules.RemoveAt(index);
      if (index < item.DisplayColorConditions.Count)
         item.DisplayColorConditions.RemoveAt(index);
      await SaveColumnTexts(item);
   }

   /// <summary>
   /// Blank or whitespace-only names are ignored. The name is trimmed before saving, and the rename
   /// field closes in either case.
   /// </summary>
   async Task UpdateColumnName(BundleFormulaItem item, string? name)
   {
      if (!string.IsNullOrWhiteSpace(name))
      {
         item.Column.Name = name.Trim();
         await SaveColumn(item);
      }

      _editingNameId = null;
   }

   /// <summary>
   /// Saves at once. The render then shows or hides the Number-only unit and decimal fields.
   /// </summary>
   async Task UpdateResultType(BundleFormulaItem item, FormulaResultType resultType)
   {
      item.Column.ResultType = resultType;
      await SaveColumn(item);
   }

   /// <summary>
   /// Non-numeric input is ignored. Numbers are clamped to 0–6, so "9" stores 6 and "-1" stores 0.
   /// </summary>
   async Task UpdateDecimalPlaces(BundleFormulaItem item, string? value)
   {
      if (int.TryParse(value, out var decimals))
      {
         item.Column.DecimalPlaces = Math.Clamp(decimals, 0, 6);
         await SaveColumn(item);
      }
   }

   /// <summary>
   /// Appends the alias to the current formula and saves immediately, whether or not the result
   /// validates. OnFormulaEdited may also schedule a debounced save of the same text.
   /// </summary>
   async Task InsertMetric(BundleFormulaItem item, string alias)
   {
      // Trailing whitespace is trimmed and one space is added, so "gloss * " plus "haze" becomes
      // "gloss * haze". An empty formula becomes just the alias.
      var text = string.IsNullOrWhiteSpace(item.DisplayFormula) ? alias : item.DisplayFormula.TrimEnd() + " " + alias;
      OnFormulaEdited(item, text);
      await SaveColumnTexts(item);
   }

   /// <summary>Identifier of the column whose AI assist panel is open, if any.</summary>
   string? _aiAssistId;

   /// <summary>
   /// Only one assist panel can be open at a time. Clicking the open column's button again closes
   /// it.
   /// </summary>
   void ToggleAiAssist(string? id) => _aiAssistId = _aiAssistId == id ? null : id;

   /// <summary>
   /// Everything the model needs to write a formula for the given column: the metrics it may
   /// reference, the expression syntax, the current formula and the error to fix, if any.
   /// </summary>
   string BuildFormulaAssistPrompt(BundleFormulaItem item)
   {
      // One line per insertable metric in the form - "Name" -> alias. The list therefore follows
      // the same order and exclusions as the insert menu.
      var metrics = string.Join("\n", InsertableMetrics(item).Select(metric => $"- \"{metric.DisplayName}\" -> {metric.Alias}"));
      // An empty formula is stated explicitly as "(empty)", so the model sees that there is
      // nothing to edit.
      var currentFormula = string.IsNullOrWhiteSpace(item.DisplayFormula) ? "(empty)" : item.DisplayFormula;
      var validationMessage = ValidationMessage(item.Validation);

      // The prompt combines fixed syntax rules, the metric list, the current formula, earlier
      // requests and any validation error, and it asks for a fenced code block.
      return "You write formula expressions for Zalralix formula columns. Formulas use the Scriban expression syntax and are evaluated once per measurement row.\r\n\r\n"
         + "Available metric identifiers (metric name -> identifier to use in the formula):\r\n"
         + metrics + "\r\n\r\n"
         + "Additionally available:\r\n"
         + "- ref.<identifier>: the value of the active reference for that metric\r\n"
         + "- stats.<identifier>.avg / .min / .max / .sum: bundle statistics for that metric\r\n"
         + "- functions: abs, round, sqrt, min, max, pow\r\n"
         + "- standard operators (+ - * / %), comparisons and boolean logic\r\n\r\n"
         + "The formula must be a single expression - no assignments, no statements.\r\n"
         + "Current formula: " + currentFormula + "\r\n"
         + EarlierRequests(item) + "\r\n"
         + (validationMessage != null ? "Current validation error: " + validationMessage : "") + "\r\n\r\n"
         + "Reply with ONLY the formula expression inside a fenced code block. No explanation.";
   }

   /// <summary>
   /// Applies a generated formula, records the request in the column's history and saves
   /// immediately, even when the result does not validate.
   /// </summary>
   async Task ApplyAiFormula(BundleFormulaItem item, AiAssistApplied applied)
   {
      // Line breaks are replaced with spaces because the formula editor is single-line.
      var formula = applied.Result.Trim().ReplaceLineEndings(" ");
      OnFormulaEdited(item, formula);
      // The history entry stores local time, the prompt, the flattened formula, the model and the
      // current provenance name, if one is available.
      item.Column.AiPrompts.Add(new FormulaAiPrompt
      {
         At = DateTime.Now,
         Prompt = applied.Prompt,
         Formula = formula,
         Model = applied.Model,
         By = Provenance.Current?.Name
      });
      await SaveColumnTexts(item);
   }

   /// <summary>
   /// The last eight formulas requested for this column, oldest first.
   /// </summary>
   static string EarlierRequests(BundleFormulaItem item)
   {
      // An empty string keeps the prompt free of a history heading when there are no earlier
      // requests.
      if (item.Column.AiPrompts.Count == 0)
         return "";

      // At most the eight most recent entries are included, in stored order. With ten entries,
      // entries 3 through 10 appear.
      return "Earlier requests for this formula, oldest first (the last one produced the current formula):\n"
         + string.Join("\n", item.Column.AiPrompts.TakeLast(8).Select(entry => $"- \"{entry.Prompt}\" -> {entry.Formula}"));
   }

   /// <summary>Columns whose request history is currently expanded.</summary>
   readonly HashSet<string> _openAiHistories = [];

   /// <summary>
   /// Toggles by identifier: HashSet.Add returns false when the key is already present, so it is
   /// removed instead. An item without an identifier only triggers a harmless removal of "".
   /// </summary>
   void ToggleAiHistory(BundleFormulaItem item)
   {
      var key = item.Identifier;
      if (key == null || !_openAiHistories.Add(key))
         _openAiHistories.Remove(key ?? "");
   }

   /// <summary>
   /// Writes a former formula back through the normal edit path and then saves immediately.
   /// </summary>
   async Task RestoreAiFormula(BundleFormulaItem item, FormulaAiPrompt entry)
   {
      OnFormulaEdited(item, entry.Formula);
      await SaveColumnTexts(item);
   }

   /// <summary>
   /// Same flow as AddColumn, but for a row rule: create it with the first palette color, append an
   /// active link and expand it.
   /// </summary>
   async Task AddRule()
   {
      if (BundleId == null)
         return;

      var rule = new FormulaRowRule { Name = L["New rule"], Color = Palette[0] };
      var created = await FormulaService.CreateRowRule(rule);
      if (created.Identifier == null)
         return;

      var stored = await FormulaService.GetStoredRowRulesForBundle(BundleId);
      stored.Add(new StoredFormulaRowRule { RowRuleId = created.Identifier, IsActive = true });
      await FormulaService.UpdateStoredRowRulesForBundle(BundleId, stored);
      _expandedId = created.Identifier;
   }

   /// <summary>
   /// Removes only the bundle's link to the rule. No delete call is made for the rule itself.
   /// </summary>
   async Task RemoveRule(BundleRuleItem item)
   {
      if (BundleId == null || item.Identifier == null)
         return;

      var stored = await FormulaService.GetStoredRowRulesForBundle(BundleId);
      stored.RemoveAll(entry => entry.RowRuleId == item.Identifier);
      await FormulaService.UpdateStoredRowRulesForBundle(BundleId, stored);
   }

   /// <summary>
   /// IsActive writes through to Stored. The whole list built from _rules is then written back.
   /// </summary>
   async Task ToggleRuleActive(BundleRuleItem item, bool isActive)
   {
      if (BundleId == null)
         return;

      item.IsActive = isActive;
      await FormulaService.UpdateStoredRowRulesForBundle(BundleId, _rules.Select(entry => entry.Stored).ToList());
   }

   /// <summary>
   /// Persists the rule object exactly as it is. Condition text must already be converted to stored
   /// form by the caller.
   /// </summary>
   async Task SaveRule(BundleRuleItem item)
   {
      await FormulaService.UpdateRowRule(item.Rule);
   }

   /// <summary>
   /// The same validate-then-debounce flow as ScheduleSave, written inline for rules. Only valid
   /// text is saved after the delay.
   /// </summary>
   void OnRuleEdited(BundleRuleItem item, string text)
   {
      item.DisplayCondition = text;
      item.Validation = _validationSet?.Validate(text);
      item.Diagnostics = Diagnose(text, item.Validation);

      // Nothing is scheduled for invalid text, or when no FormulaSet exists to convert the
      // aliases.
      if (item.Validation is not { IsValid: true } || _validationSet == null)
         return;

      item.PendingSave?.Cancel();
      var pending = new CancellationTokenSource();
      item.PendingSave = pending;
      // The alias table is captured now, so the delayed save converts with the aliases that were
      // current at the time of the edit.
      var aliases = _validationSet.Aliases;

      _ = InvokeAsync(async () =>
      {
         try
         {
            await Task.Delay(LiveSaveDelayMs, pending.Token);
         }
         catch (TaskCanceledException)
         {
            return;
         }

         // The display condition is read after the delay, so the text saved is the latest one, not
         // the one at the time of scheduling.
         item.Rule.Condition = FormulaIdentifiers.ToStored(item.DisplayCondition, aliases);
         await SaveRule(item);
      });
   }

   /// <summary>
   /// Same rules as UpdateColumnName: blank names are ignored, the name is trimmed, and the rename
   /// field closes either way.
   /// </summary>
   async Task UpdateRuleName(BundleRuleItem item, string? name)
   {
      if (!string.IsNullOrWhiteSpace(name))
      {
         item.Rule.Name = name.Trim();
         await SaveRule(item);
      }

      _editingNameId = null;
   }

   /// <summary>
   /// List.Remove returns false when the id is absent, and it is then added, so each click toggles
   /// one target. An empty list shows as "Whole row".
   /// </summary>
   async Task ToggleRuleTarget(BundleRuleItem item, string metricId)
   {
      if (!item.Rule.TargetColumnIds.Remove(metricId))
         item.Rule.TargetColumnIds.Add(metricId);
      await SaveRule(item);
   }

   /// <summary>
   /// Clicking the expanded item collapses it. Clicking any other item moves the single expanded
   /// slot to that item.
   /// </summary>
   void ToggleExpanded(string? identifier) => _expandedId = _expandedId == identifier ? null : identifier;

   /// <summary>
   /// The name input appears on the next render and is focused by OnAfterRenderAsync.
   /// </summary>
   void StartNameEdit(string? identifier) => _editingNameId = identifier;

   /// <summary>
   /// Opens the saved-formula browser with the current bundle id and aliases. Aliases are null
   /// before the first Load.
   /// </summary>
   async Task OpenPicker()
   {
      await CorDialog.Open<Zalralix.Components.Formulas.FormulaPicker>(dialog =>
      {
         dialog.Height = 700;
         dialog.Width = 600;
         dialog.BundleId = BundleId;
         dialog.Aliases = _validationSet?.Aliases;
      });
   }

   /// <summary>
   /// Removes exactly the delegate added on first render. If the first render never happened, there
   /// is nothing to remove.
   /// </summary>
   public void Dispose()
   {
      if (_onFormulasChanged != null)
         FormulaService.OnFormulasChanged -= _onFormulasChanged;
   }

   /// <summary>
   /// Builds the page by hand: a toolbar with browse and add buttons, then either an empty state or
   /// the column list followed by the row-rule section.
   /// </summary>
   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<Page>(0);
      builder.AddComponentParameter(1, "Title", (string)L["Formula Columns"]);
      builder.AddComponentParameter(2, "HasTransparentBackground", true);
      builder.AddAttribute(3, "ToolbarItems", (RenderFragment)(toolbar =>
      {
         toolbar.OpenComponent<ButtonGroup>(4);
         toolbar.AddAttribute(5, "ChildContent", (RenderFragment)(buttons =>
         {
            buttons.OpenElement(6, "button");
            buttons.AddAttribute(7, "class", "nav icon");
            buttons.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
            buttons.AddAttribute(9, "title", (string)L["Browse saved formula columns"]);
            // AddIcon uses sequence, sequence + 1 and sequence + 2, so the next number used after
            // an icon is at least three higher (10, then 13).
            AddIcon(buttons, 10, "folder-open");
            buttons.CloseElement();

            buttons.OpenElement(13, "button");
            buttons.AddAttribute(14, "class", "nav icon");
            buttons.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddColumn));
            buttons.AddAttribute(16, "title", (string)L["Add formula column"]);
            AddIcon(buttons, 17, "plus");
            buttons.CloseElement();
         }));
         toolbar.CloseComponent();
      }));
      builder.AddAttribute(20, "Content", (RenderFragment)(content =>
      {
         // The empty state appears only when there are neither columns nor rules. It returns
         // early, so the row-rule header with its add button is not rendered in that case.
         if (!_columns.Any() && !_rules.Any())
         {
            content.OpenElement(21, "div");
            content.AddAttribute(22, "class", "empty-state");
            AddIcon(content, 23, "sigma");
            content.OpenElement(26, "p");
            content.AddContent(27, (string)L["No formula columns yet"]);
            content.CloseElement();
            content.OpenElement(28, "span");
            content.AddContent(29, (string)L["Add a formula column above, e.g. gloss * haze / 100"]);
            content.CloseElement();
            content.CloseElement();
            return;
         }

         // Columns render first and rules afterward, each in stored order, under separate
         // containers.
         content.OpenElement(30, "div");
         content.AddAttribute(31, "class", "formulas");
         foreach (var item in _columns)
            RenderColumn(content, item);
         content.CloseElement();

         content.OpenElement(32, "div");
         content.AddAttribute(33, "class", "section-header");
         content.OpenElement(34, "span");
         content.AddContent(35, (string)L["Row Rules"]);
         content.CloseElement();
         content.OpenElement(36, "button");
         content.AddAttribute(37, "class", "icon small");
         content.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
         content.AddAttribute(39, "title", (string)L["Add row rule"]);
         AddIcon(content, 40, "plus", 20);
         content.CloseElement();
         content.CloseElement();

         content.OpenElement(43, "div");
         content.AddAttribute(44, "class", "formulas");
         foreach (var item in _rules)
            RenderRule(content, item);
         content.CloseElement();
      }));
      builder.CloseComponent();
   }

   /// <summary>
   /// Renders a Lucide icon by name. A size parameter is added only when one is given, otherwise
   /// the component's default size applies.
   /// </summary>
   static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
   {
      builder.OpenComponent<LucideIcon>(sequence);
      builder.AddComponentParameter(sequence + 1, "Name", name);
      if (size != null)
         builder.AddComponentParameter(sequence + 2, "Size", size.Value);
      builder.CloseComponent();
   }

   /// <summary>
   /// Shared expand and remove buttons for columns and rules. The 900 range keeps its sequence
   /// numbers apart from those of the callers.
   /// </summary>
   void RenderActions(RenderTreeBuilder builder, string? identifier, bool expanded, Func<Task> remove)
   {
      builder.OpenElement(900, "div");
      builder.AddAttribute(901, "class", "formula-actions");
      builder.OpenElement(902, "button");
      builder.AddAttribute(903, "class", "icon small");
      builder.AddAttribute(904, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(identifier)));
      builder.AddAttribute(905, "title", (string)(expanded ? L["Collapse"] : L["Expand"]));
      AddIcon(builder, 906, expanded ? "chevron-up" : "chevron-down", 20);
      builder.CloseElement();
      builder.OpenElement(909, "button");
      builder.AddAttribute(910, "class", "icon small danger");
      builder.AddAttribute(911, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remove));
      builder.AddAttribute(912, "title", (string)L["Remove"]);
      AddIcon(builder, 913, "trash-2", 20);
      builder.CloseElement();
      builder.CloseElement();
   }

   /// <summary>
   /// Renders a column's summary row and, when expanded, its editor, insert menu, AI assist and
   /// history, validation text, settings, color rules and preview.
   /// </summary>
   void RenderColumn(RenderTreeBuilder builder, BundleFormulaItem item)
   {
      var expanded = _expandedId == item.Identifier;
      builder.OpenElement(100, "div");
      builder.AddAttribute(101, "class", "formula " + (item.IsActive ? "active" : "") + " " + (expanded ? "expanded" : ""));
      // Keying by identifier lets Blazor keep each item's element when the list is reordered or
      // rebuilt in Load.
      builder.SetKey(item.Identifier);

      builder.OpenElement(102, "div");
      builder.AddAttribute(103, "class", "formula-main");
      builder.OpenComponent<Toggle>(104);
      builder.AddComponentParameter(105, "Checked", item.IsActive);
      builder.AddComponentParameter(106, "CheckedChanged", EventCallback.Factory.Create<bool>(this, isActive => ToggleColumnActive(item, isActive)));
      builder.CloseComponent();

      builder.OpenElement(107, "div");
      builder.AddAttribute(108, "class", "formula-name");
      // Clicking anywhere in the name area opens the rename input for this item.
      builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNameEdit(item.Identifier)));
      if (_editingNameId == item.Identifier)
      {
         builder.OpenElement(110, "input");
         builder.AddAttribute(111, "type", "text");
         builder.AddAttribute(112, "class", "name-edit");
         builder.AddAttribute(113, "value", item.Column.Name);
         // The change handler saves the new name, and the blur handler only closes the field. Both
         // end the edit.
         builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateColumnName(item, e.Value?.ToString())));
         builder.AddAttribute(115, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingNameId = null; }));
         // The captured reference is what OnAfterRenderAsync focuses. It is overwritten by
         // whichever rename input rendered last.
         builder.AddElementReferenceCapture(116, reference => _renameInput = reference);
         builder.CloseElement();
      }
      else
      {
         builder.OpenElement(117, "span");
         builder.AddAttribute(118, "class", "name");
         builder.AddContent(119, item.Column.Name);
         builder.CloseElement();
         builder.OpenElement(120, "span");
         builder.AddAttribute(121, "class", "type-badge");
         builder.AddContent(122, ResultTypeLabel(item.Column.ResultType));
         builder.CloseElement();
      }
      builder.CloseElement();

      builder.OpenElement(123, "code");
      builder.AddAttribute(124, "class", "formula-summary");
      builder.AddContent(125, item.DisplayFormula);
      builder.CloseElement();
      builder.OpenComponent<ProvenanceNote>(126);
      builder.AddComponentParameter(127, "Provenance", item.Column.Provenance);
      builder.CloseComponent();

      RenderActions(builder, item.Identifier, expanded, () => RemoveColumn(item));
      builder.CloseElement();

      if (expanded)
      {
         builder.OpenElement(130, "div");
         builder.AddAttribute(131, "class", "formula-settings");

         builder.OpenElement(132, "div");
         builder.AddAttribute(133, "class", "editor-row");
         builder.OpenElement(134, "div");
         // The "invalid" class is added only for an explicit failed result. A null validation
         // renders as valid.
         builder.AddAttribute(135, "class", "formula-input " + (item.Validation is { IsValid: false } ? "invalid" : ""));
         builder.OpenComponent<ZalralixCodeEditor>(136);
         builder.AddComponentParameter(137, "Value", item.DisplayFormula);
         builder.AddComponentParameter(138, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnFormulaEdited(item, text)));
         builder.AddComponentParameter(139, "Language", "text");
         builder.AddComponentParameter(140, "SingleLine", true);
         builder.AddComponentParameter(141, "Placeholder", (string)L["e.g. gloss * haze / 100"]);
         // The completion provider passes this column's id, so the column is not offered to
         // itself, and it disallows "value". The cancellation token is ignored.
         builder.AddComponentParameter(142, "CompletionProvider", new Func<string, int, CancellationToken, Task<(int, List<ScriptCompletionItem>)>>((doc, position, _) => CompleteFormula(item.Identifier, doc, position, false)));
         builder.AddComponentParameter(143, "Diagnostics", item.Diagnostics);
         // A key per column keeps each editor instance tied to its column across re-renders.
         builder.SetKey("formula-" + item.Identifier);
         builder.CloseComponent();
         builder.CloseElement();

         builder.OpenComponent<Menu>(144);
         builder.AddComponentParameter(145, "IconButton", true);
         builder.AddAttribute(146, "MenuButton", (RenderFragment)(button => AddIcon(button, 147, "list-plus")));
         builder.AddAttribute(150, "MenuContent", (RenderFragment)(menu =>
         {
            menu.OpenElement(151, "div");
            menu.AddAttribute(152, "class", "button-list metric-list");
            // Built from the same enumeration as the AI prompt's metric list. Each entry shows the
            // display name and the alias that will be inserted.
            foreach (var (displayName, alias) in InsertableMetrics(item))
            {
               menu.OpenElement(153, "button");
               menu.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertMetric(item, alias)));
               menu.OpenElement(155, "span");
               menu.AddAttribute(156, "class", "metric-name");
               menu.AddContent(157, displayName);
               menu.CloseElement();
               menu.OpenElement(158, "code");
               menu.AddAttribute(159, "class", "metric-alias");
               menu.AddContent(160, alias);
               menu.CloseElement();
               menu.CloseElement();
            }
            menu.CloseElement();
         }));
         builder.CloseComponent();

         builder.OpenComponent<AiButton>(161);
         builder.AddComponentParameter(162, "Size", AiButton.AiButtonSize.Small);
         builder.AddComponentParameter(163, "Active", _aiAssistId == item.Identifier);
         builder.AddComponentParameter(164, "Title", (string)L["Generate formula with AI"]);
         builder.AddComponentParameter(165, "OnClick", EventCallback.Factory.Create(this, () => ToggleAiAssist(item.Identifier)));
         builder.CloseComponent();
         builder.CloseElement();

         // The assist panel appears only for the column whose identifier matches _aiAssistId. The
         // system prompt is built lazily when the panel asks for it.
         if (_aiAssistId == item.Identifier)
         {
            builder.OpenComponent<AiAssistPanel>(166);
            builder.AddComponentParameter(167, "SystemPrompt", new Func<string>(() => BuildFormulaAssistPrompt(item)));
            builder.AddComponentParameter(168, "Placeholder", (string)L["Describe the formula, e.g. average gloss deviation from the reference in percent"]);
            builder.AddComponentParameter(169, "ApplyLabel", (string)L["Use formula"]);
            builder.AddComponentParameter(170, "Monospace", true);
            builder.AddComponentParameter(171, "OnApplied", EventCallback.Factory.Create<AiAssistApplied>(this, applied => ApplyAiFormula(item, applied)));
            builder.CloseComponent();
         }

         if (item.Column.AiPrompts.Count > 0)
         {
            // Items without an identifier look up "", so their history stays closed.
            var historyOpen = _openAiHistories.Contains(item.Identifier ?? "");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "ai-history");
            builder.OpenElement(174, "button");
            builder.AddAttribute(175, "type", "button");
            builder.AddAttribute(176, "class", "ai-history-toggle");
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAiHistory(item)));
            AddIcon(builder, 178, historyOpen ? "chevron-down" : "chevron-right", 14);
            builder.OpenElement(181, "span");
            builder.AddContent(182, (string)L["AI prompts ({0})", item.Column.AiPrompts.Count]);
            builder.CloseElement();
            builder.CloseElement();

            if (historyOpen)
            {
               // Entries are listed newest first, the reverse of stored order. Restore reuses the
               // formula of that entry.
               foreach (var entry in Enumerable.Reverse(item.Column.AiPrompts))
               {
                  builder.OpenElement(183, "div");
                  builder.AddAttribute(184, "class", "ai-history-entry");
                  builder.OpenElement(185, "div");
                  builder.AddAttribute(186, "class", "ai-history-meta");
                  builder.OpenElement(187, "span");
                  builder.AddContent(188, entry.At.ToString("g"));
                  builder.CloseElement();
                  if (!string.IsNullOrEmpty(entry.By))
                  {
                     builder.OpenElement(189, "span");
                     builder.AddContent(190, entry.By);
                     builder.CloseElement();
                  }
                  if (!string.IsNullOrEmpty(entry.Model))
                  {
                     builder.OpenElement(191, "span");
                     builder.AddContent(192, entry.Model);
                     builder.CloseElement();
                  }
                  builder.CloseElement();
                  builder.OpenElement(193, "div");
                  builder.AddAttribute(194, "class", "ai-history-prompt");
                  builder.AddContent(195, entry.Prompt);
                  builder.CloseElement();
                  builder.OpenElement(196, "code");
                  builder.AddAttribute(197, "class", "ai-history-formula");
                  builder.AddContent(198, entry.Formula);
                  builder.CloseElement();
                  builder.OpenElement(199, "button");
                  builder.AddAttribute(200, "type", "button");
                  builder.AddAttribute(201, "class", "ai-history-restore");
                  builder.AddAttribute(202, "title", (string)L["Use this formula again"]);
                  builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAiFormula(item, entry)));
                  AddIcon(builder, 204, "rotate-ccw", 13);
                  builder.OpenElement(207, "span");
                  builder.AddContent(208, (string)L["Restore"]);
                  builder.CloseElement();
                  builder.CloseElement();
                  builder.CloseElement();
               }
            }
            builder.CloseElement();
         }

         // Shows the validation message when there is one, otherwise a static syntax hint.
         var message = ValidationMessage(item.Validation);
         if (message != null)
         {
            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "validation-error");
            builder.AddContent(211, message);
            builder.CloseElement();
         }
         else
         {
            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "hint");
            builder.AddContent(214, (string)L["Available: metrics by name, ref.metric, stats.metric.avg/min/max/sum, abs, round, sqrt, min, max, pow"]);
            builder.CloseElement();
         }

         builder.OpenElement(215, "div");
         builder.AddAttribute(216, "class", "settings-row");
         builder.OpenElement(217, "label");
         builder.AddContent(218, (string)L["Result type"]);
         builder.OpenComponent<OptionMenu<FormulaResultType>>(219);
         builder.AddComponentParameter(220, "Items", ResultTypes);
         builder.AddComponentParameter(221, "Value", item.Column.ResultType);
         builder.AddComponentParameter(222, "ValueChanged", EventCallback.Factory.Create<FormulaResultType>(this, value => UpdateResultType(item, value)));
         builder.AddAttribute(223, "ItemTemplate", (RenderFragment<FormulaResultType>)(resultType => fragment => fragment.AddContent(224, ResultTypeLabel(resultType))));
         builder.AddAttribute(225, "SelectedTemplate", (RenderFragment<FormulaResultType>)(resultType => fragment => fragment.AddContent(226, ResultTypeLabel(resultType))));
         builder.CloseComponent();
         builder.CloseElement();

         // Unit and decimal places are shown only for Number results, since only doubles use
         // DecimalPlaces in FormatPreview.
         if (item.Column.ResultType == FormulaResultType.Number)
         {
            builder.OpenElement(227, "label");
            builder.AddContent(228, (string)L["Unit"]);
            builder.OpenElement(229, "input");
            builder.AddAttribute(230, "type", "text");
            builder.AddAttribute(231, "class", "unit-input");
            builder.AddAttribute(232, "value", item.Column.Unit);
            // The unit is saved as entered, including an empty string. Unlike names, it is not
            // trimmed.
            builder.AddAttribute(233, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
               item.Column.Unit = e.Value?.ToString();
               await SaveColumn(item);
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(234, "label");
            builder.AddContent(235, (string)L["Decimal Places"]);
            builder.OpenElement(236, "input");
            builder.AddAttribute(237, "type", "number");
            builder.AddAttribute(238, "class", "decimals-input");
            builder.AddAttribute(239, "min", "0");
            builder.AddAttribute(240, "max", "6");
            // Shows 2 when no value is stored, matching the default used by FormatPreview.
            builder.AddAttribute(241, "value", item.Column.DecimalPlaces ?? 2);
            builder.AddAttribute(242, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateDecimalPlaces(item, e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();
         }
         builder.CloseElement();

         builder.OpenElement(243, "div");
         builder.AddAttribute(244, "class", "subsection");
         builder.OpenElement(245, "span");
         builder.AddAttribute(246, "class", "subsection-title");
         builder.AddContent(247, (string)L["Color rules"]);
         builder.CloseElement();
         builder.OpenElement(248, "span");
         builder.AddAttribute(249, "class", "subsection-hint");
         builder.AddContent(250, (string)L["First matching rule wins; use 'value' for the computed value"]);
         builder.CloseElement();

         // Rules are listed in stored order, and the hint states that the first match wins.
         for (var i = 0; i < item.Column.ColorRules.Count; i++)
         {
            // A copy of the loop variable is needed because a for loop shares i across iterations.
            // Without it, every handler would see the final count and index past the end.
            var index = i;
            var colorRule = item.Column.ColorRules[index];
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "rule-row");
            builder.OpenElement(253, "div");
            // ElementAtOrDefault tolerates a validation list that is shorter than the rule list
            // and renders such rules as valid.
            builder.AddAttribute(254, "class", "condition-input " + (item.ColorRuleValidations.ElementAtOrDefault(index) is { IsValid: false } ? "invalid" : ""));
            builder.OpenComponent<ZalralixCodeEditor>(255);
            builder.AddComponentParameter(256, "Value", ColorConditionText(item, index));
            builder.AddComponentParameter(257, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnColorConditionEdited(item, index, text)));
            builder.AddComponentParameter(258, "Language", "text");
            builder.AddComponentParameter(259, "SingleLine", true);
            builder.AddComponentParameter(260, "Placeholder", (string)L["e.g. value > 10"]);
            builder.AddComponentParameter(261, "CompletionProvider", new Func<string, int, CancellationToken, Task<(int, List<ScriptCompletionItem>)>>((doc, position, _) => CompleteFormula(item.Identifier, doc, position, true)));
            builder.AddComponentParameter(262, "Diagnostics", ColorConditionDiagnostics(item, index));
            // The key combines column id and index, so each condition editor keeps its state per
            // position.
            builder.SetKey($"color-{item.Identifier}-{index}");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "class", "swatches");
            foreach (var color in Palette)
            {
               builder.OpenElement(265, "button");
               builder.AddAttribute(266, "class", "swatch " + (colorRule.Color == color ? "selected" : ""));
               builder.AddAttribute(267, "style", "background-color: " + color);
               builder.AddAttribute(268, "aria-label", color);
               // Picking a swatch changes the rule object in place and saves the whole column.
               builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
               {
                  colorRule.Color = color;
                  await SaveColumn(item);
               }));
               builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(270, "button");
            builder.AddAttribute(271, "class", "icon small danger");
            builder.AddAttribute(272, "title", (string)L["Remove"]);
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveColorRule(item, index)));
            AddIcon(builder, 274, "x", 16);
            builder.CloseElement();
            builder.CloseElement();
         }

         builder.OpenElement(277, "button");
         builder.AddAttribute(278, "class", "add-rule");
         builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddColorRule(item)));
         AddIcon(builder, 280, "plus", 16);
         builder.AddContent(283, (string)L["Add color rule"]);
         builder.CloseElement();
         builder.CloseElement();

         // The preview section is hidden when no row produced a result for this column.
         if (item.Preview.Count > 0)
         {
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "subsection");
            builder.OpenElement(286, "span");
            builder.AddAttribute(287, "class", "subsection-title");
            builder.AddContent(288, (string)L["Preview"]);
            builder.CloseElement();
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "preview");
            foreach (var (previewLabel, previewText, tooltip, swatchColor) in item.Preview)
            {
               builder.OpenElement(291, "div");
               builder.AddAttribute(292, "class", "preview-row");
               builder.AddAttribute(293, "title", tooltip);
               builder.OpenElement(294, "span");
               builder.AddAttribute(295, "class", "preview-label");
               builder.AddContent(296, previewLabel);
               builder.CloseElement();
               builder.OpenElement(297, "span");
               builder.AddAttribute(298, "class", "preview-value " + (swatchColor != null ? "colored" : ""));
               // The resolved color is passed as a CSS variable only when a rule matched, and the
               // "colored" class is added in the same case.
               builder.AddAttribute(299, "style", swatchColor != null ? "--rule-color: " + swatchColor : null);
               builder.AddContent(300, previewText);
               builder.CloseElement();
               builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
         }

         builder.CloseElement();
      }

      builder.CloseElement();
   }

   /// <summary>
   /// Renders a row rule like a column, with a color swatch instead of a type badge, plus the
   /// condition editor, the color choice and the target columns.
   /// </summary>
   void RenderRule(RenderTreeBuilder builder, BundleRuleItem item)
   {
      var expanded = _expandedId == item.Identifier;
      builder.OpenElement(400, "div");
      builder.AddAttribute(401, "class", "formula " + (item.IsActive ? "active" : "") + " " + (expanded ? "expanded" : ""));
      builder.SetKey(item.Identifier);

      builder.OpenElement(402, "div");
      builder.AddAttribute(403, "class", "formula-main");
      builder.OpenComponent<Toggle>(404);
      builder.AddComponentParameter(405, "Checked", item.IsActive);
      builder.AddComponentParameter(406, "CheckedChanged", EventCallback.Factory.Create<bool>(this, isActive => ToggleRuleActive(item, isActive)));
      builder.CloseComponent();

      builder.OpenElement(407, "div");
      builder.AddAttribute(408, "class", "formula-name");
      builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNameEdit(item.Identifier)));
      if (_editingNameId == item.Identifier)
      {
         builder.OpenElement(410, "input");
         builder.AddAttribute(411, "type", "text");
         builder.AddAttribute(412, "class", "name-edit");
         builder.AddAttribute(413, "value", item.Rule.Name);
         builder.AddAttribute(414, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateRuleName(item, e.Value?.ToString())));
         builder.AddAttribute(415, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingNameId = null; }));
         builder.AddElementReferenceCapture(416, reference => _renameInput = reference);
         builder.CloseElement();
      }
      else
      {
         builder.OpenElement(417, "span");
         builder.AddAttribute(418, "class", "name");
         builder.AddContent(419, item.Rule.Name);
         builder.CloseElement();
         builder.OpenElement(420, "span");
         builder.AddAttribute(421, "class", "swatch static");
         builder.AddAttribute(422, "style", "background-color: " + item.Rule.Color);
         builder.CloseElement();
      }
      builder.CloseElement();

      builder.OpenElement(423, "code");
      builder.AddAttribute(424, "class", "formula-summary");
      builder.AddContent(425, item.DisplayCondition);
      builder.CloseElement();

      RenderActions(builder, item.Identifier, expanded, () => RemoveRule(item));
      builder.CloseElement();

      if (expanded)
      {
         builder.OpenElement(430, "div");
         builder.AddAttribute(431, "class", "formula-settings");

         builder.OpenElement(432, "div");
         builder.AddAttribute(433, "class", "editor-row");
         builder.OpenElement(434, "div");
         builder.AddAttribute(435, "class", "formula-input " + (item.Validation is { IsValid: false } ? "invalid" : ""));
         builder.OpenComponent<ZalralixCodeEditor>(436);
         builder.AddComponentParameter(437, "Value", item.DisplayCondition);
         builder.AddComponentParameter(438, "ValueChanged", EventCallback.Factory.Create<string>(this, text => OnRuleEdited(item, text)));
         builder.AddComponentParameter(439, "Language", "text");
         builder.AddComponentParameter(440, "SingleLine", true);
         builder.AddComponentParameter(441, "Placeholder", (string)L["e.g. gloss < ref.gloss - 5"]);
         // Rule completion passes a null id, so every formula column is offered, and "value" is
         // not allowed.
         builder.AddComponentParameter(442, "CompletionProvider", new Func<string, int, CancellationToken, Task<(int, List<ScriptCompletionItem>)>>((doc, position, _) => CompleteFormula(null, doc, position, false)));
         builder.AddComponentParameter(443, "Diagnostics", item.Diagnostics);
         builder.SetKey("rule-" + item.Identifier);
         builder.CloseComponent();
         builder.CloseElement();
         builder.CloseElement();

         var message = ValidationMessage(item.Validation);
         if (message != null)
         {
            builder.OpenElement(444, "div");
            builder.AddAttribute(445, "class", "validation-error");
            builder.AddContent(446, message);
            builder.CloseElement();
         }

         builder.OpenElement(447, "div");
         builder.AddAttribute(448, "class", "settings-row");
         builder.OpenElement(449, "label");
         builder.AddContent(450, (string)L["Color"]);
         builder.OpenElement(451, "div");
         builder.AddAttribute(452, "class", "swatches");
         foreach (var color in Palette)
         {
            builder.OpenElement(453, "button");
            builder.AddAttribute(454, "class", "swatch " + (item.Rule.Color == color ? "selected" : ""));
            builder.AddAttribute(455, "style", "background-color: " + color);
            builder.AddAttribute(456, "aria-label", color);
            builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
               item.Rule.Color = color;
               await SaveRule(item);
            }));
            builder.CloseElement();
         }
         builder.CloseElement();
         builder.CloseElement();
         builder.CloseElement();

         builder.OpenElement(458, "div");
         builder.AddAttribute(459, "class", "subsection");
         builder.OpenElement(460, "span");
         builder.AddAttribute(461, "class", "subsection-title");
         builder.AddContent(462, (string)L["Applies to"]);
         builder.CloseElement();

         builder.OpenElement(463, "div");
         builder.AddAttribute(464, "class", "target-columns");
         builder.OpenElement(465, "button");
         // "Whole row" is selected when no target is set. Clicking it clears all targets.
         builder.AddAttribute(466, "class", "target-chip " + (item.Rule.TargetColumnIds.Count == 0 ? "selected" : ""));
         builder.AddAttribute(467, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
         {
            item.Rule.TargetColumnIds.Clear();
            await SaveRule(item);
         }));
         builder.AddContent(468, (string)L["Whole row"]);
         builder.CloseElement();
         // One chip for each targetable metric, marked selected when its MetricId is in the rule's
         // target list.
         foreach (var metric in TargetableMetrics())
         {
            var selected = item.Rule.TargetColumnIds.Contains(metric.MetricId);
            builder.OpenElement(469, "button");
            builder.AddAttribute(470, "class", "target-chip " + (selected ? "selected" : ""));
            builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRuleTarget(item, metric.MetricId)));
            builder.AddContent(472, MetricDisplayNames.DisplayName(metric));
            builder.CloseElement();
         }
         builder.CloseElement();
         builder.CloseElement();

         builder.CloseElement();
      }

      builder.CloseElement();
   }

   /// <summary>
   /// Pairs a formula column with its bundle link and holds the editor state derived from them. The
   /// lists for color conditions, validations and diagnostics are indexed like Column.ColorRules.
   /// </summary>
   sealed class BundleFormulaItem
   {
      public required FormulaColumn Column { get; init; }
      public required StoredFormulaColumn Stored { get; init; }
      public string? Identifier => Column.Identifier;
      /// <summary>
      /// Reads and writes go to the stored link, so toggling this changes what the bundle's link
      /// list persists.
      /// </summary>
      public bool IsActive
      {
         get => Stored.IsActive;
         set => Stored.IsActive = value;
      }
      /// <summary>
      /// Alias-based text shown in the editor. It differs from Column.Formula, which holds the
      /// stored form.
      /// </summary>
      public string DisplayFormula { get; set; } = "";
      public List<string> DisplayColorConditions { get; } = [];
      public FormulaValidationResult? Validation { get; set; }
      public IReadOnlyList<EditorDiagnostic> Diagnostics { get; set; } = [];
      public List<FormulaValidationResult> ColorRuleValidations { get; } = [];
      public List<IReadOnlyList<EditorDiagnostic>> ColorRuleDiagnostics { get; } = [];
      /// <summary>
      /// One tuple per evaluated preview row: label, formatted text, optional tooltip and optional
      /// rule color.
      /// </summary>
      public List<(string Label, string Text, string? Tooltip, string? Color)> Preview { get; } = [];
      /// <summary>
      /// Token for the pending debounced save. It is replaced on each valid edit after the previous
      /// one is cancelled.
      /// </summary>
      public CancellationTokenSource? PendingSave { get; set; }
   }

   /// <summary>
   /// Pairs a row rule with its bundle link and holds the editor state for the rule's single
   /// condition.
   /// </summary>
   sealed class BundleRuleItem
   {
      public required FormulaRowRule Rule { get; init; }
      public required StoredFormulaRowRule Stored { get; init; }
      public string? Identifier => Rule.Identifier;
      public bool IsActive
      {
         get => Stored.IsActive;
         set => Stored.IsActive = value;
      }
      public string DisplayCondition { get; set; } = "";
      public FormulaValidationResult? Validation { get; set; }
      public IReadOnlyList<EditorDiagnostic> Diagnostics { get; set; } = [];
      public CancellationTokenSource? PendingSave { get; set; }
   }
}
