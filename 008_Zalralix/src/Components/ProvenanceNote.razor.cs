/*
 * Renders who created and last changed a definition, either inline as an icon with the summary
 * text or as a lone icon. In both forms the title attribute carries the summary plus recent
 * change-log lines. Nothing is rendered when Provenance is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

/// <summary>
/// Who created and last changed a definition, with the change log on hover.
/// Used for surface definitions (on a report page) and summary parameter
/// definitions/strips (as an icon next to the strip's edit control). <see cref="Inline"/>
/// renders an icon plus the creation line inline — the compact list drill-down footer.
/// </summary>
public class ProvenanceNote : ComponentBase
{
    [Inject] IStringLocalizer<Global> L { get; set; } = default!;

    [Parameter]
    public DefinitionProvenance? Provenance { get; set; }

    [Parameter]
    public bool Inline { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // No provenance renders no markup at all.
        if (Provenance is not { } provenance)
            return;

        if (Inline)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "provenance-note inline");
            builder.AddAttribute(2, "title", Details(provenance));
            // The inline form uses a 14 px icon, while the lone icon below uses 15 px.
            AddHistoryIcon(builder, 3, 14);
            builder.OpenElement(4, "span");
            builder.AddContent(5, Summary(provenance));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "provenance-note icon");
            builder.AddAttribute(8, "title", Details(provenance));
            AddHistoryIcon(builder, 9, 15);
            builder.CloseElement();
        }
    }

    private static void AddHistoryIcon(RenderTreeBuilder builder, int sequence, int size)
    {
        // The region gives the icon's frames a fixed 0–2 sequence range for whichever outer
        // sequence each branch passes.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", "history");
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private string Summary(DefinitionProvenance provenance)
    {
        var parts = new List<string>();
        // Each part is added only when its user name is set; if both are null, the summary is an
        // empty string.
        if (provenance.CreatedBy is not null)
            parts.Add(L["Created by {0} on {1}", provenance.CreatedBy, Time(provenance.CreatedAt)]);
        if (provenance.ModifiedBy is not null)
            parts.Add(L["modified by {0} on {1}", provenance.ModifiedBy, Time(provenance.ModifiedAt)]);
        return string.Join(" · ", parts);
    }

    private string Details(DefinitionProvenance provenance)
    {
        var lines = new List<string> { Summary(provenance) };
        // Takes the last ten History entries in reverse order. Each becomes "time  author: item,
        // item", with two spaces after the time.
        lines.AddRange(provenance.History.AsEnumerable().Reverse().Take(10)
            .Select(change => $"{Time(change.At)}  {change.By}: {string.Join(", ", change.Changed)}"));
        // The summary forms the first line and the log entries follow, one per line, in the
        // tooltip text.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Values are converted to local time before formatting; a null time yields an empty string.
    /// </summary>
    private static string Time(DateTime? at) =>
        at is { } value ? ProvenanceFields.Format(value.ToLocalTime()) : "";
}
