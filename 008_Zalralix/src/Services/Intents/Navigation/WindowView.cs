using System.Collections.Generic;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>What the desktop session is looking at: the window title and the view behind it.</summary>
public sealed record WindowView(string Window, string Kind, string Title)
{
    /// <summary>
    /// Null when the view has no bundle open.
    /// </summary>
    public string BundleId { get; init; }

    public string Table { get; init; }

    public string Section { get; init; }

    public string DetailsTab { get; init; }

    /// <summary>Holds up to <see cref="MaxSelected" />: SelectedCount says how many there really are.</summary>
    public int? SelectedCount { get; init; }

    public IReadOnlyList<string> Selected { get; init; }

    public string ShownMeasurementId { get; init; }

    /// <summary>
    /// Caps the Selected list; SelectedCount keeps the full number past this cap.
    /// </summary>
    public const int MaxSelected = 50;
}
