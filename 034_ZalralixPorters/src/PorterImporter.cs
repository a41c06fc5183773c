namespace Zalralix.Porters;

/// <summary>
/// Reads one machine's files into metrics and measurements.
///
/// Every conversion is divided into two halves. <see cref="Detect"/> recognises a file;
/// <see cref="Import"/> performs the conversion into a <see cref="PorterImportContext"/>.
/// </summary>
public abstract class PorterImporter
{
    /// <summary>Says whether this file is this machine's project, and how sure of that it is.</summary>
    public abstract PorterConfidence Detect(PorterFile file);

    /// <summary>
    /// Import may throw OperationCanceledException, because the context's Measurement checks its
    /// cancellation token.
    /// </summary>
    public abstract void Import(PorterFile file, PorterImportContext context);

    /// <summary>
    /// Falls back to the type name when no registration is set, so the id changes if the class is
    /// renamed or moved.
    /// </summary>
    public virtual string Id => Registration?.Id ?? GetType().FullName ?? GetType().Name;

    public virtual string DisplayName => Registration?.Title ?? GetType().Name;

    /// <summary>The porter's metadata.</summary>
    public PorterRegistration? Registration { get; set; }
}
