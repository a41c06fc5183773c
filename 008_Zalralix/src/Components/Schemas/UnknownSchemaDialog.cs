/*
 * A dialog, by its text shown for a measurement file whose metric layout is not recognised, that
 * previews the detected metrics and the file's fingerprint and offers three ways forward. The
 * caller passes a Context describing the file and a Completion it awaits. Best guess settles
 * Completion with null, and import settles it with the chosen schema. Create passes Completion on
 * to a SchemaEditor window and sets _handedOff, so Dispose leaves it unsettled. Otherwise Dispose
 * settles it with null, so a dismissed dialog still ends the caller's wait.
 */
using System.IO;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Schema;

namespace Zalralix.Components.Schemas;

public class UnknownSchemaDialog : CorDialog, IDisposable
{
    /// <summary>
    /// Caps how many metric chips are rendered; with 20 best-guess metrics, 12 chips are shown plus
    /// a "+8" chip.
    /// </summary>
    private const int MaxPreviewMetrics = 12;
    /// <summary>
    /// Added as a valueless attribute to every rendered element so the component's scoped styles
    /// match them.
    /// </summary>
    private const string CssScope = "b-6xibgarf2t";

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    public override string Title { get; set; } = "Unknown measurement format";
    public override int Width { get; set; } = 560;
    public override int Height { get; set; } = 460;

    /// <summary>
    /// May be null; rendering then falls back to an empty file name, zero counts and no chips.
    /// </summary>
    [Parameter]
    public UnknownSchemaContext? Context { get; set; }

    /// <summary>
    /// Because every path uses TrySetResult, only the first outcome counts and later settle
    /// attempts are ignored.
    /// </summary>
    [Parameter]
    public TaskCompletionSource<DeviceSchema?>? Completion { get; set; }

    [Inject]
    private ISchemaService SchemaService { get; set; } = null!;

    /// <summary>
    /// Set once the editor window owns Completion; Dispose checks it before settling.
    /// </summary>
    private bool _handedOff;

    private IEnumerable<Metric> PreviewMetrics => Context?.BestGuessMetrics.Take(MaxPreviewMetrics) ?? Array.Empty<Metric>();
    /// <summary>
    /// Number of metrics beyond the preview cap, never negative; 5 metrics give max(0, 5 - 12) = 0,
    /// so no overflow chip appears.
    /// </summary>
    private int RemainingMetricCount => Math.Max(0, (Context?.BestGuessMetrics.Count ?? 0) - MaxPreviewMetrics);

    private string DisplayName(Metric metric) => MetricDisplayNames.DisplayName(metric);

    /// <summary>
    /// Settles with null before closing, so the TrySetResult in Dispose has no effect afterwards.
    /// </summary>
    private async Task UseBestGuess()
    {
        Completion?.TrySetResult(null);
        await Close();
    }

    private async Task CreateSchema()
    {
        // Pre-fills a new schema from the context; a file named "run42.csv" gives the name
        // "run42". Without a context every field is empty.
        var draft = new DeviceSchema
        {
            Name = Path.GetFileNameWithoutExtension(Context?.FileName ?? ""),
            Hashes = Context != null ? [Context.Hash] : [],
            Metrics = Context != null ? [.. Context.BestGuessMetrics] : [],   // independent copy, pre-filled
        };

        // The flag must be set before Close runs, or Dispose would settle the caller with null
        // while the editor is still open. The editor gets the same TaskCompletionSource and
        // becomes responsible for settling it.
        var completion = Completion;
        _handedOff = true;
        await CorWindow.Open<SchemaEditor>(editor =>
        {
            editor.Draft = draft;
            editor.Completion = completion;
        });
        await Close();
    }

    private async Task ImportSchemaFile()
    {
        // A null result leaves the dialog open and Completion unsettled, so the user can pick
        // another option.
        var schema = await SchemaService.ImportSchema();
        if (schema is null)
            return;

        Completion?.TrySetResult(schema);
        await Close();
    }

    /// <summary>
    /// Covers closing by any route that bypasses the three actions, such as the dialog close
    /// button, so the awaiting caller always receives a result.
    /// </summary>
    public void Dispose()
    {
        if (!_handedOff)
            Completion?.TrySetResult(null);
    }

    /// <summary>
    /// The dialog body is wrapped in a Page that supplies the localized title and close button; the
    /// actual content comes from BuildContent through the Content fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", L["Unknown measurement format"].Value);
        builder.AddComponentParameter(2, "ShowDialogCloseButton", true);
        builder.AddComponentParameter(3, "DialogCloseLabel", L["Close"].Value);
        builder.AddAttribute(4, "Content", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each call site so the renderer can diff stable
        // positions; the loop below reuses 32–36 for every chip.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddAttribute(2, CssScope);

        // Intro: icon, headline and explanation
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "intro");
        builder.AddAttribute(5, CssScope);
        builder.OpenComponent<LucideIcon>(6);
        builder.AddComponentParameter(7, "Name", "file-question");
        builder.CloseComponent();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, CssScope);
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "headline");
        builder.AddAttribute(13, CssScope);
        // The localized template is formatted with the file name, or an empty string when there is
        // no context.
        builder.AddContent(14, L["\"{0}\" has a metric layout Zalralix does not know yet.", Context?.FileName ?? ""].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "p");
        builder.AddAttribute(17, "class", "sub");
        builder.AddAttribute(18, CssScope);
        // The count comes from MetricIds, not BestGuessMetrics; a count of 1 picks the singular
        // text and any other count the plural.
        builder.AddContent(19, (string)LocalizerPlural.Plural(L, Context?.MetricIds.Count ?? 0,
            "{0} metric was found. You can continue with a best guess (column names and data types are inferred), or provide a schema with proper names, units and formatting.",
            "{0} metrics were found. You can continue with a best guess (column names and data types are inferred), or provide a schema with proper names, units and formatting."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");

        // Detected metrics
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "metric-preview");
        builder.AddAttribute(23, CssScope);
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "preview-title");
        builder.AddAttribute(26, CssScope);
        builder.AddContent(27, L["Detected metrics"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(28, " ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "metric-chips");
        builder.AddAttribute(31, CssScope);
        foreach (var metric in PreviewMetrics)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "chip");
            // The tooltip shows the raw metric id while the chip text shows its display name.
            builder.AddAttribute(34, "title", metric.MetricId);
            builder.AddAttribute(35, CssScope);
            builder.AddContent(36, DisplayName(metric));
            builder.CloseElement();
        }
        // Only rendered when metrics were cut off by the preview cap, as "+" followed by the
        // number hidden.
        if (RemainingMetricCount > 0)
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "chip more");
            builder.AddAttribute(39, CssScope);
            builder.AddContent(40, "+");
            builder.AddContent(41, RemainingMetricCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, " ");

        // Fingerprint
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "fingerprint");
        builder.AddAttribute(45, CssScope);
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, CssScope);
        builder.AddContent(48, L["Fingerprint"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(49, " ");
        builder.OpenElement(50, "code");
        // The hash is both the text and the tooltip, so a value cut off by styling can still be
        // read in full.
        builder.AddAttribute(51, "title", Context?.Hash);
        builder.AddAttribute(52, CssScope);
        builder.AddContent(53, Context?.Hash);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, " ");

        // Actions
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "actions");
        builder.AddAttribute(57, CssScope);

        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "primary");
        // Created with this component as receiver, so the component re-renders after the handler
        // runs.
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseBestGuess));
        builder.AddAttribute(61, CssScope);
        builder.OpenComponent<LucideIcon>(62);
        builder.AddComponentParameter(63, "Size", 16);
        builder.AddComponentParameter(64, "Name", "wand-sparkles");
        builder.CloseComponent();
        builder.AddMarkupContent(65, " ");
        builder.AddContent(66, L["Use best guess"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(67, " ");

        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSchema));
        builder.AddAttribute(70, CssScope);
        builder.OpenComponent<LucideIcon>(71);
        builder.AddComponentParameter(72, "Size", 16);
        builder.AddComponentParameter(73, "Name", "pencil-ruler");
        builder.CloseComponent();
        builder.AddMarkupContent(74, " ");
        builder.AddContent(75, L["Create schema…"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(76, " ");

        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSchemaFile));
        builder.AddAttribute(79, CssScope);
        builder.OpenComponent<LucideIcon>(80);
        builder.AddComponentParameter(81, "Size", 16);
        builder.AddComponentParameter(82, "Name", "folder-open");
        builder.CloseComponent();
        builder.AddMarkupContent(83, " ");
        builder.AddContent(84, L["Import schema (JSON)…"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, " ");

        // The hint below the buttons is static localized text and does not change with any choice.
        builder.OpenElement(86, "p");
        builder.AddAttribute(87, "class", "hint");
        builder.AddAttribute(88, CssScope);
        builder.AddContent(89, L["The best guess is saved as a schema, so this file layout will not ask again. You can refine it later under Schemas."].Value);
        builder.CloseElement();

        builder.CloseElement();
    }
}
