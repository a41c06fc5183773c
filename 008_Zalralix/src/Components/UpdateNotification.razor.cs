/*
 * Shows an update notice driven by the injected update service. The component subscribes to the
 * service's StateChanged event on init and re-renders on each change. The user can start the
 * download-and-apply, or hide the notice only in this instance; the event is unsubscribed on
 * dispose.
 */
using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using System;

namespace Zalralix.Components;

public partial class UpdateNotification : ComponentBase, IDisposable
{
    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    [Inject]
    private IUpdateService UpdateSvc { get; set; }

    /// <summary>Optional CSS class appended to the outer element.</summary>
    [Parameter]
    public string Class { get; set; } = "";

    private bool _dismissed;

    protected override void OnInitialized()
    {
        UpdateSvc.StateChanged += OnStateChanged;
    }

    private void OnStateChanged()
    {
        // The event may fire off the renderer's thread, so the re-render is dispatched through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private void StartUpdate()
    {
        UpdateSvc.DownloadAndApply();
    }

    private void Dismiss()
    {
        _dismissed = true;
    }

    public void Dispose()
    {
        UpdateSvc.StateChanged -= OnStateChanged;
    }
}
