/*
 * Contract exposing asynchronous Initialize and Shutdown events and the service settings.
 */
using Jalsavo.SeltaVex.Events;

namespace Jalsavo.Sdk.Devices.Business.Entities
{
    public interface ILifecycle
    {
        event AsyncEventHandler Initialize;
        event AsyncEventHandler Shutdown;
        
        ServiceSettings ServiceSettings { get; } 
    }
}
