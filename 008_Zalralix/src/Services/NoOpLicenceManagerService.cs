/*
 * A licence manager stub with no store: it reports itself unavailable with an empty path, lists no
 * licences, has no host id, and its import and removal do nothing.
 */
namespace Zalralix.Services;

public class NoOpLicenceManagerService : ILicenceManagerService
{
    public bool IsAvailable => false;
    public string StorePath => string.Empty;

    /// <summary>
    /// Subscriptions are dropped, so LicencesChanged never fires.
    /// </summary>
    public event EventHandler? LicencesChanged
    {
        add { }
        remove { }
    }

    public Task<IReadOnlyList<LicenceInfo>> GetLicences()
        => Task.FromResult<IReadOnlyList<LicenceInfo>>(Array.Empty<LicenceInfo>());

    public Task<LicenceImportResult> ImportFiles(IReadOnlyList<string> filePaths)
        => Task.FromResult(new LicenceImportResult(0, 0, 0, Array.Empty<string>()));

    public Task RemoveLicence(string token) => Task.CompletedTask;

    public Task<string?> GetHostId() => Task.FromResult<string?>(null);
}
