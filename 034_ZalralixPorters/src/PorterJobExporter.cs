namespace Zalralix.Porters;

/// <summary>
/// Writes a <see cref="PorterJob"/> as a vendor project.
/// </summary>
public abstract class PorterJobExporter
{
    /// <summary>
    /// Exporters have no Detect, so the host picks the output file name with this extension.
    /// </summary>
    public abstract string FileExtension { get; }

    /// <summary>
    /// Writes a vendor project for this job into the context's output.
    /// </summary>
    public abstract void Export(PorterJob job, PorterExportContext context);

    /// <summary>
    /// Unlike the importer this ignores Registration, so setting a registration does not change the
    /// id or display name.
    /// </summary>
    public virtual string Id => GetType().FullName ?? GetType().Name;

    public virtual string DisplayName => GetType().Name;

    public PorterRegistration? Registration { get; set; }
}
