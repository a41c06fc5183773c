/*
 * Satisfies IDatabaseSwitchService with inert members: IsAvailable reports false, no databases are
 * listed, and every switch, create, import, move, export and password call completes immediately,
 * never reporting progress or observing cancellation.
 */
namespace Zalralix.Services;

/// <summary>
/// No-op implementation for when database management is unavailable.
/// </summary>
public sealed class NoOpDatabaseSwitchService : IDatabaseSwitchService
{
    public bool IsAvailable => false;

    public Task<IReadOnlyList<DatabaseInfo>> GetKnownDatabases() => Task.FromResult<IReadOnlyList<DatabaseInfo>>(Array.Empty<DatabaseInfo>());

    /// <summary>
    /// The placeholder is marked active and unencrypted; Name is null at runtime because the
    /// null-forgiving operator bypasses its non-nullable type.
    /// </summary>
    public Task<DatabaseInfo> GetActiveDatabase() => Task.FromResult(new DatabaseInfo("", null!, DateTime.MinValue, true, false));

    public Task SwitchToDatabase(string vaultPath) => Task.CompletedTask;

    public Task CreateDatabase(string parentFolder, string name) => Task.CompletedTask;

    public Task ImportFromZip(string zipPath, string parentFolder) => Task.CompletedTask;

    public Task MoveDatabase(string targetFolder, IProgress<double>? progress = null) => Task.CompletedTask;

    public Task ExportDatabase(string targetPath, bool asZip, IProgress<double>? progress = null, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task ChangePassword(string newPassword, IProgress<double>? progress = null) => Task.CompletedTask;
}
