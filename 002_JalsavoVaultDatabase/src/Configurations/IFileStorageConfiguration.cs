namespace Jalsavo.Vault.Database.Configurations;

/// <summary>
/// Backend-specific settings handed to <see cref="IMeasurementsFileStorageService.Connect"/>; each file store
/// casts it to its own configuration type.
/// </summary>
public interface IFileStorageConfiguration
{
}
