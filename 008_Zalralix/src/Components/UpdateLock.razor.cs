/*
 * Re-renders the component whenever the update service raises StateChanged, subscribing on
 * initialization and unsubscribing on disposal.
 */
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components;

public partial class UpdateLock : IDisposable
{
    protected override void OnInitialized() => UpdateSvc.StateChanged += OnStateChanged;

    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => UpdateSvc.StateChanged -= OnStateChanged;
}
