/*
 * Shows two legal texts behind a segmented tab control. The selected document is held in _document
 * and rendered through LegalDocuments for the current UI culture. A draft badge appears when
 * LegalDocuments.IsDraft is set. An English-only notice appears when the chosen document has no
 * translation for the culture.
 */
using System.Globalization;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Legal;

namespace Zalralix.Components.Legal;

/// <summary>The licence agreement and data notice, each shown in the reader's language
/// where a translation exists, otherwise in English. `IsDraft` is the single switch that
/// flags the texts as draft.</summary>
public class TermsPanel : ComponentBase
{
    private const string Scope = "b-lc79a58gf0";

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>
    /// Starts on the licence agreement and changes only through Select, which the segmented control
    /// calls.
    /// </summary>
    private LegalDocument _document = LegalDocument.LicenceAgreement;

    private void Select(LegalDocument document) => _document = document;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once per render so the translation check and the rendered text use the same
        // culture.
        var culture = CultureInfo.CurrentUICulture;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "terms-panel");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "terms-tabs");
        builder.AddAttribute(5, Scope);

        builder.OpenComponent<SegmentedControl<LegalDocument>>(6);
        builder.AddComponentParameter(7, "Value", _document);
        // The callback is created with this component as receiver, so Blazor re-renders the panel
        // after Select runs and the newly chosen text appears.
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<LegalDocument>(this, Select));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<SegmentedItem<LegalDocument>>(10);
            tabs.AddComponentParameter(11, "Value", LegalDocument.LicenceAgreement);
            tabs.AddAttribute(12, "ChildContent",
                (RenderFragment)(label => label.AddContent(13, L["Licence agreement"].Value)));
            tabs.CloseComponent();

            tabs.AddMarkupContent(14, " ");

            tabs.OpenComponent<SegmentedItem<LegalDocument>>(15);
            tabs.AddComponentParameter(16, "Value", LegalDocument.DataNotice);
            tabs.AddAttribute(17, "ChildContent",
                (RenderFragment)(label => label.AddContent(18, L["Data notice"].Value)));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();

        if (LegalDocuments.IsDraft)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "terms-draft");
            builder.AddAttribute(21, "title", L["These texts are drafts pending legal review."].Value);
            builder.AddAttribute(22, Scope);
            builder.AddContent(23, L["Draft"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Checked for the currently selected document, so the notice follows the tab as well as
        // the culture.
        if (!LegalDocuments.IsTranslated(_document, culture))
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "terms-language");
            builder.AddAttribute(26, Scope);
            builder.AddContent(27, L["This text is available in English only; the English version applies."].Value);
            builder.CloseElement();
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "terms-text");
        builder.AddAttribute(30, Scope);
        // Keying the text container by document makes Blazor replace it, rather than patch it in
        // place, whenever the selected tab changes.
        builder.SetKey(_document);
        builder.AddContent(31, LegalDocuments.Render(_document, culture));
        builder.CloseElement();

        builder.CloseElement();
    }
}
