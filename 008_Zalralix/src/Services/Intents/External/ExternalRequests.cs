using CorUI.Services.Alert;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Intents.Import;
using Jalsavo.SeltaVex.Logger;
using System.Text.Json;

namespace Zalralix.Services.Intents.External;

/// <summary>
/// What arrives from outside: the deep links clicked in a browser and the paths dropped onto, or handed to, the
/// program. Both become the same intents the user works with everywhere else, run on behalf of the app once the
/// application is open. The user hears back only when a request was rejected, blocked or failed.
/// </summary>
public sealed class ExternalRequests(IIntentRunner runner, IntentCatalog catalog, ISessionCoordinator session, IServiceProvider services) : IExternalRequests
{
    public async Task Handle(IReadOnlyList<string> arguments)
    {
        // Items that Read leaves alone drop out here, so a launch carrying only flags neither
        // waits nor logs.
        var requests = arguments.Select(Read).OfType<Request>().ToList();
        if (requests.Count == 0)
            return;
        RLog.Info("External request: {Count} item(s), waiting until the application is open", requests.Count);
        // Every request waits for the application to be open, including the rejected ones, so
        // their message has somewhere to show.
        await session.WaitUntilApplicationOpen();
        foreach (var request in requests)
        {
            if (request.Error is { } error)
            {
                RLog.Warning("External request rejected: {Error}", error);
                await ShowProblem(error);
                continue;
            }
            // Requests run one after another in the order given, and a failure does not stop the
            // ones after it.
            var outcome = await runner.RunAsync(request.Intent!, request.Start!);
            if (outcome.Outcome is IntentOutcome.Blocked or IntentOutcome.Failed)
                await ShowProblem(outcome.Reason ?? outcome.Summary());
        }
    }

    /// An empty or flag argument is the program's own command line and is left to it; a deep link becomes its intent, or
    /// the reason it could not. A path that exists becomes an import. Anything else is left alone rather than showing the
    /// user a message for what was not theirs at all.
    private Request? Read(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument) || argument.StartsWith("--", StringComparison.Ordinal))
            return null;
        if (DeepLink.IsDeepLink(argument))
        {
            try
            {
                var link = DeepLink.Parse(argument, catalog);
                // A link is started with origin DeepLink and carries the link's requestId; a
                // rejected link or an import is started as the user.
                return new Request(link.CreateIntent(catalog), new IntentStart(IntentOrigin.DeepLink, "app", link.RequestId, false));
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or JsonException)
            {
                return new Request(null, IntentStart.User("app"), exception.Message);
            }
        }
        // Only an existing file or folder becomes an import; any other stray argument is ignored
        // without a message.
        if (!File.Exists(argument) && !Directory.Exists(argument))
            return null;
        return new Request(new ImportFile(Path.GetFullPath(argument), null), IntentStart.User("app"));
    }

    private async Task ShowProblem(string reason)
    {
        // Alert and localizer are resolved in their own scope because this service can outlive any
        // one page. With no alert service the problem goes only to the log.
        using var scope = services.CreateScope();
        var alerts = scope.ServiceProvider.GetService<IAlertService>();
        var localizer = scope.ServiceProvider.GetService<IStringLocalizer<Global>>();
        if (alerts is not null)
            await alerts.ShowMessage(localizer?["Zalralix could not do this"] ?? "Zalralix could not do this", reason, AlertStyle.Warning);
    }

    private sealed record Request(IIntent? Intent, IntentStart? Start, string? Error = null);
}
