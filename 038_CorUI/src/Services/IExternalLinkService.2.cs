using System.Threading;
using System.Threading.Tasks;

namespace CorUI.Services
{
    /// <summary>
    /// Opens an external URL in the user's browser.
    /// </summary>
    public interface IExternalLinkService
    {
        /// <summary>Returns true when the URL was opened.</summary>
        Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default);
    }
}
