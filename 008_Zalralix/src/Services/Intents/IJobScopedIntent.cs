/*
 * An intent tied to a job through its JobId string.
 */
namespace Zalralix.Services.Intents;

public interface IJobScopedIntent : IIntent
{
    string JobId { get; }
}
