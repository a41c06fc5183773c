using CorUI.Services.Alert;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Zalralix.Services.Intents;

// Asks the user in a dialog before an intent runs. One confirmation covers a
// whole job for the one that asked: once allowed, its later intents on the same
// job run without asking.
public sealed class AlertIntentConfirmation : IIntentConfirmation
{
    private readonly IServiceProvider services;
    private readonly JobIntentConsent jobConsent;

    /// <summary>
    /// Without a consent store, every job-scoped intent asks each time.
    /// </summary>
    public AlertIntentConfirmation(
        IServiceProvider services, JobIntentConsent jobConsent = null)
    {
        this.services = services;
        this.jobConsent = jobConsent;
    }

    public async Task<bool> ConfirmAsync(
        IntentDescriptor descriptor,
        IIntent intent,
        IntentStart start,
        CancellationToken cancellationToken)
    {
        // Acting on an allowed job again is not a second request for it, so
        // the first confirmation covers the whole job for the same origin and
        // caller. An intent without a job still asks every time.
        if (intent is IJobScopedIntent job && jobConsent?.IsAllowed(start, job.JobId) == true)
            return true;

        // Only an allowed job-scoped intent records consent; a denial records nothing, so the next
        // intent asks again.
        bool allowed = await AskAsync(descriptor, intent, start);
        if (allowed && intent is IJobScopedIntent granted)
            jobConsent?.Allow(start, granted.JobId);

        return allowed;
    }

    private async Task<bool> AskAsync(
        IntentDescriptor descriptor,
        IIntent intent,
        IntentStart start)
    {
        // A scope is created because the alert service and localizer may be scoped services, which
        // are not available from the root provider.
        using var scope = services.CreateScope();
        var alerts = scope.ServiceProvider.GetService<IAlertService>();
        var localizer = scope.ServiceProvider
            .GetService<IStringLocalizer<Global>>();

        // Without an alert service nobody can be asked, so the intent is refused rather than run
        // unconfirmed.
        if (alerts is null)
            return false;

        // A link's origin is not an application name: it came from outside,
        // anything else from another program.
        string source = start.Origin == IntentOrigin.DeepLink
            ? localizer?["A link"] ?? "A link"
            : localizer?["Another program"] ?? "Another program";

        // Arguments are localized through the same fallback: the label itself when there is no
        // localizer.
        var arguments = IntentFormat.Arguments(intent, label => localizer?[label] ?? label);

        // Every localized part falls back to its English text when no localizer is registered. The
        // "start_job" descriptor mentions job consent too, even when its intent is not job-scoped.
        string message =
            (localizer?["{0} asks Zalralix to: {1}",
                source, localizer?[descriptor.Title] ?? descriptor.Title]
              ?? string.Format("{0} asks Zalralix to: {1}", source, descriptor.Title))
            + (arguments.Count == 0 ? "" : "\n\n" + string.Join("\n", arguments))
            + (intent is IJobScopedIntent || descriptor.Name == "start_job"
                ? "\n\n" + (localizer?[
                    "Further actions of this program on the same job are allowed without asking."]
                  ?? "Further actions of this program on the same job are allowed without asking.")
                : "")
            + "\n\n" + (localizer?[
                "Only allow this if you started it yourself."]
              ?? "Only allow this if you started it yourself.");

        return await alerts.ShowConfirm(
            localizer?["Allow this action?"] ?? "Allow this action?",
            message,
            new AlertConfirmOptions
            {
                ConfirmButton = localizer?["Allow"] ?? "Allow",
                CancelButton = localizer?["Deny"] ?? "Deny",
                Style = AlertStyle.Danger,
            });
    }
}
