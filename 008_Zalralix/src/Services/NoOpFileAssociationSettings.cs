namespace Zalralix.Services;

/// <summary>The default: the platform has no settings that we can offer the keys for.</summary>
public sealed class NoOpFileAssociationSettings : IFileAssociationSettings
{
	/// <summary>
	/// False tells callers there is nothing to offer, so the two members below do nothing.
	/// </summary>
	public bool IsAvailable => false;

	public IReadOnlyList<FileAssociation> GetAssociations() => Array.Empty<FileAssociation>();

	public void SetAssociated(string extension, bool associated)
	{ }
}
