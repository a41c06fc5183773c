/*
 * Keeps the child content rendered for a fixed delay after Visible turns false, so a closing
 * transition can play, then stops rendering it. OnParametersSet starts a delayed removal only on a
 * true-to-false change, and cancels any pending removal when Visible is true again. The removal
 * re-checks Visible on the renderer's dispatcher before clearing, and Dispose cancels whatever is
 * still pending.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Controls;

public partial class AnimatedRegion : ComponentBase, IDisposable
{
    private static readonly TimeSpan _closeDuration = TimeSpan.FromMilliseconds(220);
    private CancellationTokenSource? _removalCancellation;
    private bool _renderContent;
    private bool _wasVisible;

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string Class { get; set; } = "";

    protected override void OnInitialized()
    {
        // Starting hidden renders nothing and skips the close delay.
        _renderContent = Visible;
        _wasVisible = Visible;
    }

    protected override void OnParametersSet()
    {
        if (Visible)
        {
            CancelRemoval();
            _renderContent = true;
        }
        else if (_wasVisible)
        {
            CancelRemoval();
            _removalCancellation = new CancellationTokenSource();
            _ = RemoveContentAfterClose(_removalCancellation.Token);
        }

        _wasVisible = Visible;
    }

    private async Task RemoveContentAfterClose(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_closeDuration, cancellationToken);
            await InvokeAsync(() =>
            {
                // Visible may have become true after the delay ended, in which case the content
                // must stay.
                if (Visible || cancellationToken.IsCancellationRequested)
                    return;

                _renderContent = false;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelRemoval()
    {
        _removalCancellation?.Cancel();
        _removalCancellation?.Dispose();
        _removalCancellation = null;
    }

    public void Dispose()
    {
        CancelRemoval();
    }
}
