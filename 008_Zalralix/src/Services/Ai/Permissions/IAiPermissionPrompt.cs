/*
 * Asks asynchronously, with cancellation, for a permission decision on a request.
 */
namespace Zalralix.Services.Ai.Permissions;

public interface IAiPermissionPrompt
{
    Task<AiPermissionDecision> Request(AiPermissionRequest request, CancellationToken cancellationToken);
}
