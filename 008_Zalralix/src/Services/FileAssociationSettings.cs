namespace Zalralix.Services;

/// <summary>
/// Reading and changing which file extensions open in Zalralix.
/// </summary>
public interface IFileAssociationSettings
{
    /// <summary>
    /// False where file associations cannot be read or changed; the other members are not to be
    /// used then.
    /// </summary>
    bool IsAvailable { get; }

    IReadOnlyList<FileAssociation> GetAssociations();

    /// <summary>
    /// Extension includes the leading stop, as in FileAssociation.
    /// </summary>
    void SetAssociated(string extension, bool associated);
}
