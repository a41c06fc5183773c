/*
 * Reports provider status and asynchronously creates Microsoft.Extensions.AI chat clients.
 */
using Microsoft.Extensions.AI;

namespace Zalralix.Services.Ai.Providers;

public interface IChatClientFactory
{
    Task<AiProviderStatus> GetStatus();
    Task<IChatClient> Create();
}
