namespace Zalralix.Porters;

/// <summary>A format a Porter can render a <see cref="PorterTable"/> into, chosen by the user from the
/// Porters dialog and (optionally) asked for per-export options. Implement <see cref="FileExtension"/> and
/// <see cref="Export"/>; everything else has a default.</summary>
public abstract class PorterTableExporter
{
    /// <summary>Stable, case-sensitive id other Porters register against. Defaults to the type's full name.</summary>
    public virtual string Id => GetType().FullName ?? GetType().Name;

    /// <summary>What the user sees in the format dropdown. Defaults to the type name.</summary>
    public virtual string DisplayName => GetType().Name;

    /// <summary>Extension the saved file gets (no leading dot), e.g. "csv", "json".</summary>
    public abstract string FileExtension { get; }

    /// <summary>Options the user is asked for, before export runs. Empty (the default) means no prompt.</summary>
    public virtual IReadOnlyList<PorterOption> Options => [];

    /// <summary>Filled by the Porters core before <see cref="Export"/> is called, once the user has confirmed any
    /// options: which columns to write, which to leave out, the format's own options, and the path to write to.
    /// Honour it and the resulting file behaves the same regardless of which Porter wrote it.</summary>
    public PorterRegistration Registration { get; set; } = default!;

    /// <summary>Write the table to <c>context.OutputPath</c> using <c>context.Registration.Columns</c>’s export state.</summary>
    public abstract void Export(PorterTable table, PorterExportContext context);
}
