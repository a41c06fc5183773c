namespace Zalralix.Services;

/// <summary>
/// One file extension and whether Zalralix has claimed it, for the settings
/// section to turn into a toggle.
/// </summary>
/// <param name="Extension">Including the leading stop.</param>
/// <param name="Handler">The Program ID registered under, or null when nothing is.</param>
/// <param name="Associated">True when this is Zalralix's registration.</param>
public record FileAssociation(string Extension, string Handler, bool Associated);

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
