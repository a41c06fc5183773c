using Zalralix.Services.Open;

namespace Zalralix.Components.Open;

/// <summary>
/// What the open dialog starts with: items already chosen, a folder to show, and the table that
/// imports are added to.
/// </summary>
public sealed class OpenDialogRequest
{
    public IReadOnlyList<string> Preselected { get; set; } = [];
    public string? StartFolder { get; init; }
    public bool ChooseImporter { get; init; }
    public string? TargetBundleId { get; init; }
    public string? TargetBundleName { get; init; }
}

/// <summary>The tables the open dialog opened or imported into, in order; empty when cancelled.</summary>
public sealed record OpenDialogResult(IReadOnlyList<OpenedTable> Tables);

/// <summary>One table the open dialog opened or imported into.</summary>
public sealed record OpenedTable(string BundleId, string Name);

/// <summary>
/// One entry of the import tray: a file, archive or dataset, or a folder whose importable items
/// are its children.
/// </summary>
public sealed class TrayItem(string path, bool isContainer)
{
    public string Path { get; } = path;
    public bool IsContainer { get; set; } = isContainer;
    public string Name { get; set; } = OpenDialogFormat.NameOf(path);
    public bool CloudOnly { get; set; }
    public TrayState State { get; set; }
    public string? Message { get; set; }
    public ImportDescription? Description { get; set; }
    public string? ImporterId { get; set; }
    public ImportOption? Chosen => Description?.Options.FirstOrDefault(option => option.Id == ImporterId);
    public double Progress { get; set; }
    public string? BundleId { get; set; }
    public bool Excluded { get; set; }

    /// <summary>The importable items of a folder; null for anything that is not a folder group.</summary>
    public List<TrayItem>? Children { get; set; }
    public bool Truncated { get; set; }
    public bool Expanded { get; set; }
    public bool ChildrenDetected { get; set; }
    public bool IsFolderGroup => Children is not null;
    public CancellationTokenSource Cancellation { get; } = new();

    /// <summary>What imports: a folder group's children that are not excluded, else the item itself.</summary>
    public IEnumerable<TrayItem> ImportUnits => IsFolderGroup ? Children!.Where(child => !child.Excluded) : [this];
}
