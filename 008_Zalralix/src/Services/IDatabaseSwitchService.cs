using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Services;

/// <summary>
/// Makes another database the active one -- a different vault file on disk. Unlike account switching this
/// never reenters sign in: OMS has one vault and reopens it with the new database's credentials afterwards;
/// OMR closes the vault it is talking to and opens the other file. The connection changes, the app does not.
/// Only MAUI on a writable account has it, the host has its file fixed by the web browser.
/// </summary>
public interface IDatabaseSwitchService
{
    /// <summary>
    /// True when this device has switchable databases at all. The OMS Playground shows one already logged in
    /// database and nothing that could change it.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>The databases OMRs account settings knows, every entry of which will switch instantly.</summary>
    Task<IReadOnlyList<DatabaseInfo>> GetKnownDatabases();

    /// <summary>The database the app is connected to right now, or null when it is not connected.</summary>
    Task<DatabaseInfo> GetActiveDatabase();

    /// <summary>
    /// Opens the database in that existing, registered vault folder.
    /// <exception cref="InvalidOperationException">There is no database at that path.</exception>
    /// </summary>
    Task SwitchToDatabase(string vaultPath);

    /// <summary>
    /// Creates an empty database as a fresh vault folder inside <paramref name="parentFolder"/> and switches
    /// to it. The vault starts with just the Sqlite measurement provider and creates its database file on its
    /// own when the first measurement is saved.
    /// <exception cref="IOException">That folder exists already.</exception>
    /// </summary>
    Task CreateDatabase(string parentFolder, string name);

    /// <summary>Imports a database from a zip archive into <paramref name="parentFolder"/>.</summary>
    Task ImportFromZip(string zipPath, string parentFolder);

    /// <summary>
    /// Relocates the active database's files; progress reports how far the move has got.
    /// </summary>
    Task MoveDatabase(string targetFolder, IProgress<double> progress = null);

    /// <summary>
    /// Writes the current database out as one file, changing nothing here: the currently active database stays
    /// where and how it is.
    /// <exception cref="InvalidOperationException">There is no database to export.</exception>
    /// </summary>
    Task ExportDatabase(string targetPath, bool asZip, IProgress<double> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the current database's password everywhere, in the vault, the account's registration in OMRs
    /// and the entry the switcher lists. The vault is the source of truth to prove the old password against,
    /// so it is rotated first and the other two only follow once that has succeeded.
    /// <param name="progress">0 first, then 50 once the vault is rotated and 100 when everything is done.</param>
    /// </summary>
    Task ChangePassword(string newPassword, IProgress<double> progress = null);
}
