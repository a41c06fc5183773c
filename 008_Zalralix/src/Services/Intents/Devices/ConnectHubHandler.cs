/*
 * Ensures the hub is running. The check only asks whether the hub exists in this application. The
 * run either reuses a hub that already answers or starts one, and records the hub version as
 * output.
 */
namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Makes sure Elements Hub is running.
/// </summary>
public sealed class ConnectHubHandler(IElementsHubService hub) : IntentHandler<ConnectHub>
{
    protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ConnectHub intent, IntentContext context)
    {
        // Unlike the shared hub check, this does not require the hub to answer, because starting
        // it is what the run does.
        return ValueTask.FromResult(hub.IsAvailable
            ? (IReadOnlyList<Prerequisite>)[Prerequisite.Met("hub")]
            : [Prerequisite.Unmet("hub", "Elements Hub is not available in this application.")]);
    }

    protected override async Task RunAsync(ConnectHub intent, IntentContext context)
    {
        var version = await hub.CheckConnection(context.CancellationToken);
        // A non-null version means the hub already answers, so nothing is started.
        if (version is not null)
        {
            context.Step($"already running ({version})");
            context.Output["version"] = version;
            return;
        }

        if (!hub.CanStartHub)
        {
            throw new InvalidOperationException("Elements Hub is not running, and Zalralix cannot start it here. Start it from its Control Panel.");
        }

        context.Step("starting Elements Hub");
        if (!await hub.StartHub(context.CancellationToken))
        {
            throw new InvalidOperationException("Elements Hub did not start or does not answer.");
        }

        context.Output["version"] = await hub.CheckConnection(context.CancellationToken);
    }
}
