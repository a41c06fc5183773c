/*
 * Opens and manages one vault folder, which holds a LiteDB database file and a Files folder on
 * disk and is encrypted by a password when its manifest says so. Initialize picks the startup
 * folder and ConnectCore opens it: it builds every data service over one shared database
 * connection, makes sure the default vault record and its categories exist, and only then stores
 * the new state in fields. SwitchTo, ChangePassword, ExportTo and MoveTo run one at a time under a
 * one-slot semaphore. While the connection is closed, each of them puts a fresh
 * TaskCompletionSource in _initialized, so callers awaiting WaitForInitialization block until the
 * vault reopens or the task faults. On failure each of these operations tries to reopen a usable
 * vault before it rethrows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Database.Files.Disk;
using Database.Lite;
using Database.Lite.Services;
using LiteDB;
using LiteDB.Async;
using LiteDB.Engine;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Configurations;

namespace Zalralix.NativeCore.Services
{
    public class DbProvider : IDbProvider, IDisposable
    {
        /// <summary>
        /// Optional. When it is null and an encrypted vault has no supplied password,
        /// OpenEncryptedDatabase throws OperationCanceledException instead of asking.
        /// </summary>
        private readonly IVaultPasswordPrompt _passwordPrompt;
        private MeasurementsLiteDbService _measurementsDb;
        private DiskStorageService _fileStorage;
        private VaultManifest _manifest;
        /// <summary>
        /// The password the open database was opened with, or null for an unencrypted vault.
        /// Reconnects after a switch, export or move reuse it so the user is not asked again, and
        /// ChangePasswordCore compares against it to skip changes that change nothing.
        /// </summary>
        private string _currentPassword;
        private ComparisonLiteDbService _comparisonDb;
        private FormulaLiteDbService _formulaDb;
        private PredictionLiteDbService _predictionDb;
        private TrainingLiteDbService _trainingDb;
        private SchemaLiteDbService _schemaDb;
        private CategoryLiteDbService _categoryDb;
        private ImageRecipeLiteDbService _imageRecipeDb;
        private CalibrationProfileLiteDbService _calibrationProfileDb;
        private ReferenceSetLiteDbService _referenceSetDb;
        private TopographyLiteDbService _topographyDb;
        private StorageLiteDbService _storageDb;
        private PartLiteDbService _partDb;
        private JobLiteDbService _jobDb;
        private ExtensionResultLiteDbService _extensionResultDb;
        /// <summary>
        /// The vault record that ConnectCore found or created. Its Identifier scopes category setup
        /// and file re-encryption.
        /// </summary>
        private Jalsavo.DataVault.Entities.Business.Vaults.Vault _vault;
        /// <summary>
        /// Full path of the active folder. It is written only at the end of a ConnectCore call that
        /// succeeded.
        /// </summary>
        private string _vaultPath;
        private bool _isDisposed;

        /// <summary>
        /// Starts at 0. Interlocked.Exchange sets it to 1, so only the first Initialize call ever
        /// runs InitializeCore.
        /// </summary>
        private int _initializeStarted;
        /// <summary>
        /// A TaskCompletionSource cannot be reset, so each operation that closes the connection
        /// installs a new one and completes it after reconnecting. A task read from the old
        /// instance has already completed and does not wait for the new connection.
        /// </summary>
        private TaskCompletionSource<bool> _initialized;

        /// <summary>
        /// Serialises connection switches – only one SwitchTo may run at a time.
        /// </summary>
        private readonly SemaphoreSlim _switchGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Opens nothing. Every service property throws until Initialize, or a later connect, has
        /// run ConnectCore to the end.
        /// </summary>
        public DbProvider(IVaultPasswordPrompt passwordPrompt = null)
        {
            _passwordPrompt = passwordPrompt;
            _initialized = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Null before the first connection and after DisconnectCore has run.
        /// </summary>
        public string VaultId => _vault?.Identifier;

        public string VaultPath
        {
            // Throws instead of returning null while no folder has been opened yet.
            get => _vaultPath ?? throw new InvalidOperationException("Database not initialized");
        }

        /// <summary>
        /// Reports false while no manifest is loaded, which includes the time inside a switch after
        /// DisconnectCore has cleared it.
        /// </summary>
        public bool IsEncrypted => _manifest?.IsEncrypted ?? false;

        /// <summary>
        /// The built-in default vault folder.
        /// </summary>
        public static string DefaultVaultPath => Path.Combine(Constants.ApplicationConfigPath, "Vault-2");

        /// <summary>
        /// Raised whenever the active vault connection changes.
        /// </summary>
        public event EventHandler DatabaseChanged;

        /// <summary>
        /// Each service getter returns the instance the last ConnectCore built and throws
        /// InvalidOperationException while that field is null.
        /// </summary>
        public IMeasurementsDbService MeasurementsDb
        {
            get => _measurementsDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IComparisonDbService ComparisonDb
        {
            get => _comparisonDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IFormulaDbService FormulaDb
        {
            get => _formulaDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IPredictionDbService PredictionDb
        {
            get => _predictionDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public ITrainingDbService TrainingDb
        {
            get => _trainingDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public ISchemaDbService SchemaDb
        {
            get => _schemaDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public ICategoryDbService CategoryDb
        {
            get => _categoryDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IImageRecipeDbService ImageRecipeDb
        {
            get => _imageRecipeDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public ICalibrationProfileDbService CalibrationProfileDb
        {
            get => _calibrationProfileDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IReferenceSetDbService ReferenceSetDb
        {
            get => _referenceSetDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public ITopographyDbService TopographyDb
        {
            get => _topographyDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IStorageDbService StorageDb
        {
            get => _storageDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IPartDbService PartDb
        {
            get => _partDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IJobDbService JobDb
        {
            get => _jobDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IExtensionResultDbService ExtensionResultDb
        {
            get => _extensionResultDb ?? throw new InvalidOperationException("Database not initialized");
        }

        public IMeasurementsFileStorageService FileStorage
        {
            get => _fileStorage ?? throw new InvalidOperationException("Database not initialized");
        }

        #region Initialisation

        /// <summary>
        /// Concurrent or repeated calls get the current _initialized task, which completes when the
        /// first call's work finishes.
        /// </summary>
        public Task Initialize()
        {
            // Guard against being called twice concurrently.
            if (Interlocked.Exchange(ref _initializeStarted, 1) == 1)
            {
                return _initialized.Task;
            }

            return InitializeCore();
        }

        /// <summary>
        /// Catches every exception, so the task returned by Initialize completes normally even when
        /// opening fails. The failure reaches callers only through _initialized.Task.
        /// </summary>
        private async Task InitializeCore()
        {
            try
            {
                var startupPath = ResolveStartupVaultPath();

                try
                {
                    await ConnectCore(startupPath);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling the prompt for the default vault itself rethrows to the outer
                    // catch, which faults the gate, so the fallback cannot loop.
                    if (DatabaseSettingsStore.PathsEqual(startupPath, DefaultVaultPath))
                    {
                        throw;
                    }

                    // The user gave up on the password prompt for their last used vault – open
                    // the default database instead of leaving the app without one.
                    RLog.Warning("Password entry cancelled - falling back to the default database");
                    // No password is passed, so an encrypted default vault would prompt again
                    // here.
                    await ConnectCore(DefaultVaultPath);
                }

                // Reads the field when shutdown happens, so it disconnects whichever measurements
                // service is active by then. It is registered once because InitializeCore runs
                // once.
                AppEvents.OnShutdown += () =>
                {
                    _measurementsDb?.Disconnect();
                };

                _initialized.SetResult(true);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Error initializing database provider");
                _initialized.SetException(ex);
            }
        }

        /// <summary>
        /// Works out which vault opens on startup – the last used database, falling back to the
        /// default one when it has been removed since we last ran.
        /// </summary>
        private static string ResolveStartupVaultPath()
        {
            // A null or empty ActiveDatabasePath skips to the default. A saved path whose folder
            // was deleted logs a warning and also uses the default.
            var lastUsed = DatabaseSettingsStore.Load().ActiveDatabasePath;

            if (!string.IsNullOrEmpty(lastUsed))
            {
                if (Directory.Exists(lastUsed))
                {
                    // Returned as a full path, the same form ConnectCore and SwitchTo normalise to
                    // before comparing paths.
                    return Path.GetFullPath(lastUsed);
                }

                RLog.Warning("Last used database folder {Path} is missing - falling back to the default database", lastUsed);
            }

            return DefaultVaultPath;
        }

        /// <summary>
        /// Opens the databases inside the given vault folder.
        /// </summary>
        private async Task ConnectCore(string vaultBasePath, string password = null)
        {
            // For a full path such as C:\Data\MyVault, Path.GetFileName below yields MyVault,
            // which is passed to VaultManifest.Ensure as the name.
            vaultBasePath = Path.GetFullPath(vaultBasePath);

            if (!Directory.Exists(vaultBasePath))
            {
                // A folder that does not exist is created, so connecting to a new path starts an
                // empty vault there.
                Directory.CreateDirectory(vaultBasePath);
            }

            var manifest = VaultManifest.Ensure(vaultBasePath, Path.GetFileName(vaultBasePath));
            var databasePath = Path.Combine(vaultBasePath, "local-measurements.db");

            byte[] blobKey = null;
            LiteDatabaseAsync database;

            // OpenEncryptedDatabase may return a different password than the one passed in, one
            // the user typed at the prompt. The blob key is derived from that final password and
            // the manifest salt, so the files and the database end up under the same password.
            if (manifest.IsEncrypted)
            {
                (database, password) = await OpenEncryptedDatabase(databasePath, manifest, password);
                blobKey = VaultCrypto.DeriveBlobKey(password, manifest.EncryptionSalt);
            }
            else
            {
                // A password passed for an unencrypted vault is dropped, so _currentPassword stays
                // null for it.
                password = null;
                database = LiteDbContext.Configure($"Filename={databasePath};Connection=direct");
            }

            // File storage is rooted at the Files subfolder. blobKey stays null for an unencrypted
            // vault.
            var fileStorage = new DiskStorageService();
            await fileStorage.Connect(
                DiskStorageConfiguration.Configure(Path.Combine(vaultBasePath, "Files"), blobKey));

            // All services wrap the same database instance; only the measurements service also
            // receives the file storage.
            _measurementsDb = new MeasurementsLiteDbService(database, fileStorage);
            _comparisonDb = new ComparisonLiteDbService(database);
            _formulaDb = new FormulaLiteDbService(database);
            _predictionDb = new PredictionLiteDbService(database);
            _trainingDb = new TrainingLiteDbService(database);
            _schemaDb = new SchemaLiteDbService(database);
            _categoryDb = new CategoryLiteDbService(database);
            _imageRecipeDb = new ImageRecipeLiteDbService(database);
            _calibrationProfileDb = new CalibrationProfileLiteDbService(database);
            _referenceSetDb = new ReferenceSetLiteDbService(database);
            _topographyDb = new TopographyLiteDbService(database);
            _storageDb = new StorageLiteDbService(database);
            _partDb = new PartLiteDbService(database);
            _jobDb = new JobLiteDbService(database);
            _extensionResultDb = new ExtensionResultLiteDbService(database);

            // Connected before the vault lookup below, which is the first query made on the new
            // connection.
            await _measurementsDb.Connect();

            // Looks for the record with owner "local" and name "default". On a fresh database none
            // exists yet, so it is created once and found on later connects.
            var vault = await _measurementsDb.SearchVaultByName("local", "default");

            if (vault == null)
            {
                vault = await _measurementsDb.CreateVault(new Jalsavo.DataVault.Entities.Business.Vaults.Vault
                {
                    Owner = "local",
                    Name = "default"
                });
            }

            _vault = vault;

            // Both the system categories and the migration are scoped to the vault id and run on
            // every connect, including reconnects after export or password changes.
            await _categoryDb.EnsureSystemCategories(_vault.Identifier);

            await new CategoryMigrationService(_measurementsDb, _categoryDb).Migrate(_vault.Identifier);

            // These fields are committed only after all setup succeeded. If a step above throws,
            // they keep their earlier values, while the service fields above have already been
            // replaced.
            _fileStorage = fileStorage;
            _manifest = manifest;
            _currentPassword = password;
            _vaultPath = vaultBasePath;

            // Remembers this folder as opened, with a flag saying whether it is the default vault.
            DatabaseSettingsStore.RecordOpened(
                vaultBasePath,
                manifest.Name,
                DatabaseSettingsStore.PathsEqual(vaultBasePath, DefaultVaultPath));
        }

        /// <summary>
        /// Opens an encrypted vault database. When the password is unknown or stale the user is
        /// prompted (via the platform's password prompt) until it opens.
        /// </summary>
        private async Task<(LiteDatabaseAsync database, string password)> OpenEncryptedDatabase(
            string databasePath, VaultManifest manifest, string password)
        {
            // Tells the prompt whether the previous attempt failed. It is false on the first
            // request.
            var promptFailed = false;

            while (true)
            {
                // A password supplied by the caller is tried first without prompting. The prompt
                // appears only once it has failed and been reset to null.
                if (password == null)
                {
                    if (_passwordPrompt == null)
                    {
                        // No way to ask the user (e.g. headless / tests) - treat it as unreadable data.
                        throw new OperationCanceledException(
                            "The vault is password protected and no password prompt is available.");
                    }

                    // The prompt shows the manifest name, or the name of the folder that contains
                    // the database file when the manifest has none.
                    password = await _passwordPrompt.RequestPassword(
                        manifest.Name ?? Path.GetFileName(Path.GetDirectoryName(databasePath)),
                        promptFailed);

                    if (password == null)
                    {
                        throw new OperationCanceledException("Opening the encrypted vault was cancelled.");
                    }
                }

                try
                {
                    var connectionString = new ConnectionString
                    {
                        Filename = databasePath,
                        Connection = ConnectionType.Direct,
                        Password = password
                    };

                    // If opening throws LiteException, the catch below clears the password and the
                    // loop asks again; any other exception leaves the method.
                    var database = LiteDbContext.Configure(connectionString);

                    return (database, password);
                }
                catch (LiteException)
                {
                    // Wrong password (or unreadable file) - ask again.
                    password = null;
                    promptFailed = true;
                }
            }
        }

        /// <summary>
        /// Closes the active connection without opening a replacement.
        /// </summary>
        private void DisconnectCore()
        {
            _measurementsDb?.Disconnect();
            _measurementsDb = null;
            _fileStorage = null;
            _manifest = null;
            _currentPassword = null;
            _vault = null;
        }

        #endregion

        #region Vault operations

        /// <summary>
        /// Switches to the vault in the given folder. If the new vault cannot be opened
        /// (for example a wrong password) the previous connection is restored.
        /// </summary>
        public async Task SwitchTo(string vaultPath, string password = null)
        {
            // The semaphore is taken before waiting on _initialized, so a second SwitchTo queues
            // here until the first releases it.
            await _switchGate.WaitAsync();

            try
            {
                // If the current connection faulted, this throws, and the finally still releases
                // the semaphore.
                await _initialized.Task;

                vaultPath = Path.GetFullPath(vaultPath);

                // _vaultPath is null only before the first successful connect, so then any path is
                // treated as new.
                if (_vaultPath != null && DatabaseSettingsStore.PathsEqual(vaultPath, _vaultPath))
                {
                    return; // already active
                }

                // Captured before DisconnectCore, which clears _currentPassword but leaves
                // _vaultPath untouched.
                var previousPath = _vaultPath;
                var previousPassword = _currentPassword;

                // Park the gate so consumers wait while the connection is being replaced.
                _initialized = new TaskCompletionSource<bool>();
                // After this, IsEncrypted reads false and VaultId reads null until ConnectCore
                // commits the new vault.
                DisconnectCore();

                try
                {
                    await ConnectCore(vaultPath, password);
                }
                catch (Exception)
                {
                    // Try to get back to where the user was before the failed switch.
                    try
                    {
                        // Reopens with the captured password, so no prompt is needed if it still
                        // matches.
                        await ConnectCore(previousPath, previousPassword);
                        _initialized.SetResult(true);
                    }
                    catch (Exception restoreEx)
                    {
                        RLog.Error(restoreEx, "Could not reopen the previous database after a failed switch");
                        _initialized.SetException(restoreEx);
                    }

                    // The original switch error is rethrown whether or not the restore worked, and
                    // DatabaseChanged is not raised.
                    throw;
                }

                // Completes the gate the switch installed; consumers waiting on
                // WaitForInitialization now resume.
                _initialized.SetResult(true);

                // Raised after the gate completes, so handlers can use the new services at once.
                DatabaseChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _switchGate.Release();
            }
        }

        /// <summary>
        /// Changes, adds or removes the password of the active vault. The database is rebuilt
        /// with the new password and the managed files are re-encrypted as well.
        /// <paramref name="newPassword"/> null removes the password.
        /// </summary>
        public async Task ChangePassword(string newPassword, IProgress<double> progress = null)
        {
            // Waits for any pending connection before taking the semaphore.
            await _initialized.Task;

            await _switchGate.WaitAsync();

            // Captured before ChangePasswordCore replaces the fields, for the reconnect attempt in
            // the catch.
            var vaultPath = _vaultPath;
            var previousPassword = _currentPassword;

            try
            {
                // When both the old and the new vault are encrypted the change is done in two
                // steps: decrypt first, then encrypt.
                if (_currentPassword != null && newPassword != null)
                {
                    // Splits one 0..1 range across both steps. For example, inner 0.4 reports 0.2
                    // during the decrypt step and 0.7 during the encrypt step.
                    await ChangePasswordCore(null, ScaleProgress(progress, 0, 0.5));
                    await ChangePasswordCore(newPassword, ScaleProgress(progress, 0.5, 1));
                }
                else
                {
                    // Covers adding a password (null to a value), removing one (a value to null),
                    // and the case where both are null, which ChangePasswordCore returns from at
                    // once.
                    await ChangePasswordCore(newPassword, progress);
                }

                progress?.Report(1);
            }
            catch (Exception)
            {
                // Bring the vault back so it does not stay locked out.
                if (!_initialized.Task.IsCompleted)
                {
                    // The gate is still pending only if ChangePasswordCore failed after installing
                    // a new gate. Candidates are tried in the order new password, old password,
                    // none, covering the states a partial rebuild can leave the database in.
                    await ReconnectAfterFailedPasswordChange(
                        vaultPath, new[] { newPassword, previousPassword, null });
                }

                throw;
            }
            finally
            {
                _switchGate.Release();
            }
        }

        /// <summary>
        /// Opens the vault again after a password change failed part-way, trying each candidate
        /// password the vault could be left encrypted with.
        /// </summary>
        private async Task ReconnectAfterFailedPasswordChange(string vaultPath, string[] candidatePasswords)
        {
            // Distinct skips repeats. For example, when removing a password the new password and
            // the last candidate are both null, so null is tried once.
            foreach (var candidate in candidatePasswords.Distinct())
            {
                try
                {
                    await ConnectCore(vaultPath, candidate);
                    _initialized.SetResult(true);
                    return;
                }
                catch (Exception)
                {
                    // Try the next candidate.
                }
            }

            // Reached when no candidate opens. Callers awaiting the gate then see this exception.
            _initialized.SetException(new InvalidOperationException(
                "The database could not be reopened after a failed password change."));
        }

        private async Task ChangePasswordCore(string newPassword, IProgress<double> progress)
        {
            // Equal values, including both null, return before the gate is replaced, so nothing is
            // closed.
            if (newPassword == _currentPassword)
            {
                return;
            }

            var vaultPath = _vaultPath ?? throw new InvalidOperationException("Database not initialized");
            var manifest = _manifest;
            // Captured before ConnectCore at the end replaces _vault, _manifest and _fileStorage.
            var vaultId = _vault.Identifier;
            var currentPassword = _currentPassword;
            var fileStorage = _fileStorage;

            // Park the gate so consumers wait while the data is re-encrypted.
            _initialized = new TaskCompletionSource<bool>();

            if (newPassword != null)
            {
                // Encrypt: rebuild the database itself with the new password, then re-encrypt
                // the files.
                _measurementsDb?.Disconnect();

                // The database is closed first because the rebuild opens the file with its own
                // connection.
                RebuildWithPassword(vaultPath, currentPassword, newPassword);

                // A new salt is made every time a password is set, so the blob key differs even
                // when the same password is reused.
                manifest.EncryptionSalt = Convert.ToBase64String(VaultCrypto.GenerateSalt());
                manifest.Save(vaultPath);

                // Derived from the new salt saved just above, matching the key ConnectCore derives
                // on the next open.
                var blobKey = VaultCrypto.DeriveBlobKey(newPassword, manifest.EncryptionSalt);

                // Uses the file storage captured before the rebuild; ConnectCore later creates a
                // fresh one.
                await fileStorage.ReEncryptFiles(vaultId, blobKey, progress, CancellationToken.None);
            }
            else
            {
                // Decrypt: drop the password from the files first while it is still in use…
                await fileStorage.ReEncryptFiles(vaultId, null, progress, CancellationToken.None);

                // …then rebuild the database unencrypted.
                _measurementsDb?.Disconnect();

                try
                {
                    // Here the files are already unencrypted, so a failed rebuild would leave them
                    // out of step with the still-encrypted database.
                    RebuildWithPassword(vaultPath, currentPassword, null);
                }
                catch (Exception)
                {
                    // The manifest still carries the old salt, so put the files back under the old key.
                    await fileStorage.ReEncryptFiles(vaultId,
                        VaultCrypto.DeriveBlobKey(currentPassword, manifest.EncryptionSalt), null, CancellationToken.None);
                    // Rethrown after the files are back under the old key, so ChangePassword's
                    // reconnect can open the vault with the old password.
                    throw;
                }

                // The salt is cleared only after the rebuild succeeded, so the catch above can
                // still derive the old key from it.
                manifest.EncryptionSalt = null;
                manifest.Save(vaultPath);
            }

            // For an unencrypted result ConnectCore forces the password to null anyway.
            await ConnectCore(vaultPath, newPassword);
            _initialized.SetResult(true);
        }

        /// <summary>
        /// Rewrites the whole database file with the new password using LiteDB's Rebuild().
        /// </summary>
        private static void RebuildWithPassword(string vaultPath, string currentPassword, string newPassword)
        {
            var databasePath = Path.Combine(vaultPath, "local-measurements.db");

            // Holds the rebuild error instead of throwing it at once; the check below decides
            // whether the file is usable.
            LiteException rebuildFailure = null;

            var rebuildConnection = new ConnectionString
            {
                Filename = databasePath,
                Connection = ConnectionType.Direct,
                Password = currentPassword
            };

            using (var database = new LiteDatabase(rebuildConnection))
            {
                try
                {
                    // RebuildOptions with a null Password writes the file unencrypted.
                    database.Rebuild(new RebuildOptions { Password = newPassword });
                }
                catch (LiteException ex)
                {
                    // Swallowed so the connection is disposed first and the verification below can
                    // still run.
                    rebuildFailure = ex;
                }
            }

            // Confirm the file actually carries the new password before committing to it.
            try
            {
                var verifyConnection = new ConnectionString
                {
                    Filename = databasePath,
                    Connection = ConnectionType.Direct,
                    Password = newPassword
                };

                // Opening with the new password and touching a collection is what shows whether
                // the file carries that password.
                using var database = new LiteDatabase(verifyConnection);

                // Any access at all decrypts the first page - it throws if the password is wrong.
                database.CollectionExists("vaults");
            }
            catch (Exception ex)
            {
                // The rebuild error is preferred because it names the first cause; with a clean
                // rebuild the verification error is thrown.
                throw rebuildFailure ?? ex;
            }
        }

        /// <summary>
        /// Maps a 0..1 range of inner progress onto the 0..1 range of the outer progress.
        /// </summary>
        private static IProgress<double> ScaleProgress(IProgress<double> progress, double from, double to)
        {
            // Example for from 0.5 and to 1: inner 0.5 reports 0.5 + 0.5 × 0.5 = 0.75. A null
            // outer progress stays null.
            return progress == null ? null : new Progress<double>(value => progress.Report(from + (value * (to - from))));
        }

        /// <summary>
        /// Exports the active vault. <paramref name="targetPath"/> is either a zip file (asZip) or a
        /// vault folder. The database connection is closed while the export runs to get a
        /// snapshot.
        /// </summary>
        public async Task ExportTo(string targetPath, bool asZip, IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Waits for any pending connection, then takes the semaphore; the token can cancel the
            // semaphore wait.
            await _initialized.Task;

            await _switchGate.WaitAsync(cancellationToken);

            try
            {
                // Captured so the finally block can reopen the same folder with the same password
                // without prompting.
                var sourcePath = _vaultPath;
                var password = _currentPassword;

                // Park the gate while the database file is closed so it can be copied.
                _initialized = new TaskCompletionSource<bool>();
                // Closing the database lets the file be copied as a consistent snapshot.
                _measurementsDb?.Disconnect();

                try
                {
                    if (asZip)
                    {
                        // Runs on the thread pool; the token is also checked before each file
                        // inside the copy loop.
                        await Task.Run(() => ZipVaultFolder(sourcePath, targetPath, progress, cancellationToken), cancellationToken);
                    }
                    else
                    {
                        await Task.Run(() => CopyVaultFolder(sourcePath, targetPath, progress, cancellationToken), cancellationToken);
                    }
                }
                finally
                {
                    try
                    {
                        // Runs in finally, so the vault reopens even when the export fails or is
                        // cancelled, and the export error still propagates afterwards.
                        await ConnectCore(sourcePath, password);
                        _initialized.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        RLog.Error(ex, "Could not reopen the database after the export");
                        _initialized.SetException(ex);
                    }
                }

                // Reached only when the export and the reconnect block did not throw.
                progress?.Report(1);
            }
            finally
            {
                _switchGate.Release();
            }
        }

        /// <summary>
        /// Moves the active vault to a new folder. The moved database becomes active; the old
        /// folder is removed.
        /// </summary>
        public async Task MoveTo(string targetFolder, IProgress<double> progress = null)
        {
            await _initialized.Task;

            await _switchGate.WaitAsync();

            try
            {
                var sourcePath = _vaultPath;
                var password = _currentPassword;

                // Normalised so the same-folder check below compares full paths.
                targetFolder = Path.GetFullPath(targetFolder);

                // Moving to the folder that is already active does nothing and leaves the
                // connection open.
                if (DatabaseSettingsStore.PathsEqual(sourcePath, targetFolder))
                {
                    return;
                }

                // Close the database so the file can be moved.
                _initialized = new TaskCompletionSource<bool>();
                _measurementsDb?.Disconnect();

                // Remembered so a failed move deletes only a folder that the move itself created.
                var targetExisted = Directory.Exists(targetFolder);

                try
                {
                    try
                    {
                        // Directory.Move also throws IOException when the target folder already
                        // exists; the copy then merges into it and overwrites files with matching
                        // names.
                        Directory.Move(sourcePath, targetFolder);
                    }
                    catch (IOException)
                    {
                        // A rename cannot cross drives - copy and delete the original instead.
                        CopyVaultFolder(sourcePath, targetFolder, progress, CancellationToken.None);
                    }
                }
                catch (Exception)
                {
                    // The move fell over – bring the vault back at its original location.
                    if (!targetExisted)
                    {
                        // Removes a partial copy so it is not left behind as a half-written vault.
                        TryDeleteDirectory(targetFolder);
                    }

                    try
                    {
                        await ConnectCore(sourcePath, password);
                        _initialized.SetResult(true);
                    }
                    catch (Exception restoreEx)
                    {
                        RLog.Error(restoreEx, "Could not reopen the database after a failed move");
                        _initialized.SetException(restoreEx);
                    }

                    throw;
                }

                // This runs outside the restore block, so a failure here faults the gate.
                try
                {
                    // For a copy, the source folder still exists here; it is removed only after
                    // the new location opens.
                    await ConnectCore(targetFolder, password);
                    _initialized.SetResult(true);
                }
                catch (Exception openEx)
                {
                    RLog.Error(openEx, "Could not open the database at its new location");
                    _initialized.SetException(openEx);
                    throw;
                }

                // After a successful Directory.Move the source is gone; only the copy path reaches
                // the delete.
                if (Directory.Exists(sourcePath))
                {
                    TryDeleteDirectory(sourcePath);
                }

                // The old location is no longer a recent database.
                DatabaseSettingsStore.RemoveRecent(sourcePath);

                // Reached after the vault has reopened at the new folder and the old folder has
                // been handled.
                progress?.Report(1);
            }
            finally
            {
                _switchGate.Release();
            }
        }

        /// <summary>
        /// Sizes are summed first for progress. The Math.Max with 1 avoids dividing by zero for a
        /// folder with no files or only empty ones. With files of 300 and 700 bytes it reports 0.3,
        /// then 1.0.
        /// </summary>
        private static void CopyVaultFolder(string sourcePath, string targetFolder, IProgress<double> progress,
            CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).ToList();
            var totalBytes = Math.Max(1L, files.Sum(file => new FileInfo(file).Length));
            var copiedBytes = 0L;

            Directory.CreateDirectory(targetFolder);

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var relativePath = Path.GetRelativePath(sourcePath, file);
                var targetFile = Path.Combine(targetFolder, relativePath);

                // Recreates subfolders such as Files under the target before copying into them.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));

                // Existing target files are overwritten.
                File.Copy(file, targetFile, true);

                copiedBytes += new FileInfo(file).Length;
                progress?.Report((double)copiedBytes / totalBytes);
            }
        }

        /// <summary>
        /// Progress works as in CopyVaultFolder: bytes processed divided by total bytes, with the
        /// total kept at least 1.
        /// </summary>
        private static void ZipVaultFolder(string sourcePath, string targetZipPath, IProgress<double> progress,
            CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).ToList();
            var totalBytes = Math.Max(1L, files.Sum(file => new FileInfo(file).Length));
            var processedBytes = 0L;

            // Creates the parent folder of the zip; a relative path is resolved first so
            // GetDirectoryName has a folder to return.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetZipPath)));

            // File.Delete does not throw for a missing file. Deleting first means any old archive
            // is replaced instead of opened.
            File.Delete(targetZipPath);

            using var archive = ZipFile.Open(targetZipPath, ZipArchiveMode.Create);

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var relativePath = Path.GetRelativePath(sourcePath, file);

                // Entry names use forward slashes, the separator the zip format uses.
                archive.CreateEntryFromFile(file, relativePath.Replace('\\', '/'));

                processedBytes += new FileInfo(file).Length;
                progress?.Report((double)processedBytes / totalBytes);
            }
        }

        /// <summary>
        /// Logs and swallows errors so cleanup cannot hide the exception or result of the caller.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Could not delete folder {Path}", path);
            }
        }

        #endregion

        /// <summary>
        /// Returns the current gate's task. During a switch, export, move or password change this
        /// is the pending one, which completes when the vault reopens.
        /// </summary>
        public Task WaitForInitialization()
        {
            return _initialized.Task;
        }

        /// <summary>
        /// The flag makes repeated Dispose calls do nothing after the first disconnect.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;

                _measurementsDb?.Disconnect();
            }
        }
    }
}
