using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Single source of truth for the open databases. Switching replaces the storages
/// behind the same accessor properties.
/// </summary>
public interface IDbProvider
{
    string VaultId { get; }
    string VaultPath { get; }

    /// <summary>True when the vault is encrypted.</summary>
    bool IsEncrypted { get; }

    IMeasurementsDbService MeasurementsDb { get; }
    IComparisonDbService ComparisonDb { get; }
    IFormulaDbService FormulaDb { get; }
    IPredictionDbService PredictionDb { get; }
    ITrainingDbService TrainingDb { get; }
    ISchemaDbService SchemaDb { get; }
    ICategoryDbService CategoryDb { get; }
    IImageRecipeDbService ImageRecipeDb { get; }
    ITopographyDbService TopographyDb { get; }
    IStorageDbService StorageDb { get; }
    IExtensionResultDbService ExtensionResultDb { get; }
    /// <summary>
    /// Members with a throwing default body are optional; a provider that does not override them
    /// throws NotSupportedException when they are used.
    /// </summary>
    ICalibrationProfileDbService CalibrationProfileDb => throw new NotSupportedException();
    IReferenceSetDbService ReferenceSetDb => throw new NotSupportedException();
    IPartDbService PartDb => throw new NotSupportedException();
    IJobDbService JobDb => throw new NotSupportedException();
    IMeasurementsFileStorageService FileStorage => throw new NotSupportedException();

    /// <summary>Fires after a database switch completed.</summary>
    event EventHandler DatabaseChanged;

    /// <summary>
    /// Callers read the accessors only after WaitForInitialization has completed, because a switch
    /// replaces the storages behind them.
    /// </summary>
    Task Initialize();

    /// <summary>Completes once initialization and any in-flight database switch are done.</summary>
    Task WaitForInitialization();

    /// <summary>
    /// Switch to another vault folder.
    /// </summary>
    Task SwitchTo(string vaultPath, string password = null);

    /// <summary>Export the complete database as a .zip archive or a folder copy.</summary>
    Task ExportTo(string targetPath, bool asZip, IProgress<double> progress = null, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <summary>Re-encrypt the active database with the given password.</summary>
    Task ChangePassword(string newPassword, IProgress<double> progress = null);

    /// <summary>
    /// Move the whole database to another folder.
    /// </summary>
    Task MoveTo(string targetFolder, IProgress<double> progress = null)
        => throw new NotSupportedException();
}
