/*
 * Adds to ILifecycle methods that run initialization and shutdown, each reporting its result as a
 * bool.
 */
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.Lifecycle
{
    public interface ILifecycleService : ILifecycle
    {
        Task<bool> InitializeService();
        Task<bool> ShutdownService();
    }
}
