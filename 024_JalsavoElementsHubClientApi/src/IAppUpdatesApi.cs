using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Jalsavo.ElementsHub.Client.Client;
using Jalsavo.ElementsHub.Client.Model;

namespace Jalsavo.ElementsHub.Client.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public interface IAppUpdatesApi : IAppUpdatesApiSync, IAppUpdatesApiAsync
    {
    }
}
