/*
 * Shows one hint at a time from a fixed list, with a button that advances to the next.
 * OnInitialized filters the shared static list once per instance by each tip's Platform check and
 * picks a random starting index. BuildRenderTree draws the tip at that index, and Next moves the
 * index on; the click handler's automatic re-render then shows the new tip. Every text goes
 * through the string localizer, keyed by its English wording.
 */
namespace Zalralix.Components;

using System;
using System.Collections.Generic;
using System.Linq;

using InfiniLore.Lucide;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Zalralix;

/// <summary>
/// A rotating "Did you know?" hint; the next button cycles to the next one. Each tip either works
/// on every platform or is guarded by a <see cref="System.OperatingSystem"/> check in its Platform
/// delegate, so that Linux and macOS installations never show instructions that do not apply to them.
/// </summary>
public class DidYouKnow : ComponentBase
{
    /// <summary>
    /// Added without a value to every element this component draws, so style rules scoped to this
    /// attribute match them.
    /// </summary>
    private const string ScopeAttribute = "b-yqt8rje31s";

    /// <summary>
    /// A null Platform means the tip is shown everywhere; otherwise the tip is kept only when the
    /// delegate returns true.
    /// </summary>
    private sealed record Tip(string Text, Func<bool>? Platform = null);

    /// <summary>The English texts double as the lookup keys of the string resources.</summary>
    private static readonly Tip[] AllTips =
    [
        new("Double-click a .raa or .rae file in Windows Explorer to import it straight into Zalralix.", () => OperatingSystem.IsWindows()),
        new("Right-click a table in this list to rename or delete it."),
        new("Keep separate databases, for example one per project, and switch between them with the database button."),
        new("The database button also imports a whole database from a ZIP file."),
        new("Several people can share this computer: each signs in with their own Jalsavo account, and the account menu switches between them."),
        new("Set a PIN in Settings → Account so that nobody else can switch to your account on this computer."),
        new("Basic or Expert: in Settings → General, the mode sets how much detail the measurement view shows."),
        new("Light, dark or like the system: choose the look in Settings → Appearance."),
        new("Categories show the measurements of a category instance from all tables at once."),
        new("Connect an AI assistant to Zalralix through the MCP server in the settings."),
        new("Links starting with zalralix:// open views or import files in Zalralix; before anything is changed, Zalralix asks.", () => OperatingSystem.IsWindows()),
        new("Formula columns compute while typing: the editor suggests every metric with its unit and a sample value."),
        new("In a formula, stats.gloss.max is the highest gloss of the table and ref.gloss the value of the active reference."),
        new("Colour rules tint formula cells; the formula preview already shows the colour of the matching rule."),
        new("Row rules tint a whole row, or only chosen columns, when their condition is met."),
        new("Rotate the table to show the measurements as columns and the metrics as rows."),
        new("In the rotated table, the edge of the metric column can be dragged; a double-click fits it to the longest name."),
        new("Pinned metrics stay at the top of the rotated table while it scrolls."),
        new("Ctrl+F searches all columns of a table at once."),
        new("The funnel in a column header filters the table by that column."),
        new("The Texture tab filters heightmaps by wavelength: waviness, roughness or fine structure. Profile, parameters and 3D follow the choice."),
        new("Enlarge opens the whole Texture view in a large window, filters and profiles included."),
        new("A click on the top or bottom value of a colour scale sets a fixed range that applies to every measurement."),
        new("The free profile line takes a profile between any two points of a heightmap."),
        new("Topography analysis shows the Abbott-Firestone curve with Sk, Spk and Svk, and the texture direction."),
        new("Heightmaps can be exported as X3P (ISO 25178-72) for other topography software."),
        new("The 3D view remembers the last camera; Reset view returns to the framed view."),
        new("Select two or more measurements and choose Compare to see their graphs and images side by side."),
        new("In the image comparison, the wipe line of a heightmap is also its profile cut, left-right or top-bottom."),
        new("Difference mask, heatmap and checkerboard show at a glance where two images differ."),
        new("The Image Lab measures distances: the ruler in its toolbar, then two clicks in the image."),
        new("Image Lab steps can be saved as a recipe and applied to other images."),
        new("An Image Lab step can be a C# script written right in the lab."),
        new("Files of other instruments can be imported with a porter, written and tested in the porter editor."),
        new("CSV exports follow the regional settings of Windows, so Excel reads the numbers directly.", () => OperatingSystem.IsWindows()),
        new("The AI assistant explains the selected measurement or summarises the table on request."),
        new("The setup assistant can be run again at any time from the settings."),
    ];

    /// <summary>
    /// Tips that passed the platform filter for this instance; the list is filled in OnInitialized
    /// and not changed afterwards.
    /// </summary>
    private List<Tip> _tips = [];
    /// <summary>
    /// Position in _tips of the tip on screen. Only OnInitialized and Next set it, and both keep it
    /// below _tips.Count while the list is non-empty.
    /// </summary>
    private int _index;

    /// <summary>Extra CSS class for the outer element.</summary>
    [Parameter]
    public string? Class { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is drawn for an empty list, so the next button does not exist and Next cannot
        // run with a count of zero.
        if (_tips.Count == 0)
        {
            return;
        }

        var tip = _tips[_index];

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "did-you-know " + Class);
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "tip-icon");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenComponent<LucideIcon>(6);
        builder.AddComponentParameter(7, "Name", "lightbulb");
        builder.AddComponentParameter(8, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        // Whitespace text nodes between the inline parts keep the spacing the markup template
        // would have had.
        builder.AddMarkupContent(9, "\r\n        ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "tip-body");
        builder.AddAttribute(12, ScopeAttribute);
        // Keying the body by the index makes the renderer replace this element whenever the tip
        // changes, instead of updating its text in place.
        builder.SetKey(_index);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "tip-label");
        builder.AddAttribute(15, ScopeAttribute);
        // The cast yields the localized value. When no resource exists for the key, the localizer
        // returns the key itself, so the English text still shows.
        builder.AddContent(16, (string)L["Did you know?"]);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n            ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "tip-text");
        builder.AddAttribute(20, ScopeAttribute);
        builder.AddContent(21, (string)L[tip.Text]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "tip-next");
        builder.AddAttribute(25, "title", (string)L["Next tip"]);
        // Bound with this component as receiver, so after Next runs the component re-renders
        // without an explicit StateHasChanged.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddAttribute(27, ScopeAttribute);
        builder.OpenComponent<LucideIcon>(28);
        builder.AddComponentParameter(29, "Name", "arrow-right");
        builder.AddComponentParameter(30, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Platform checks run only once, here, and a tip without a delegate passes through the
        // default of true. Off Windows, for example, the three Windows-only tips are dropped and
        // 34 remain.
        _tips = AllTips.Where(tip => tip.Platform?.Invoke() ?? true).ToList();
        _index = _tips.Count > 0 ? Random.Shared.Next(_tips.Count) : 0; // Random start, so the first hint varies between loads
    }

    /// <summary>
    /// Wraps round to the first tip: with 34 tips, index 33 becomes 0.
    /// </summary>
    private void Next() => _index = (_index + 1) % _tips.Count;
}
