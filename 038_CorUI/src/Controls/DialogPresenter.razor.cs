/*
 * Renders each dialog that the dialog service hands to this window inside a portal and keeps them
 * in a stack whose last list entry is the topmost and only interactive layer. Presentation and
 * dismissal run through an imported JavaScript module. Requests arrive as service events and are
 * claimed so only one presenter shows each dialog. They then become entries that render first and
 * are presented in script only after the portal reports rendered content. Closing can start from
 * the backdrop, Escape, a script travel gesture, the service, or the attached dismissal helper,
 * and every path ends in the same completion that updates the stack.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using CorUI.Controls;
using CorUI.Services.Dialog;
using CorUI.Services.Window;

namespace CorUI.Controls;

/// <summary>
/// Displays dialogs opened through <see cref="WebDialogService"/>.
/// </summary>
public class DialogPresenter : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Attribute added to every element this component builds; the same attribute name is also
    /// written into the literal markup strings, so both kinds of elements carry it.
    /// </summary>
    private const string ScopeAttribute = "b-s8gcgvz4nx";

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    private ILogger<DialogPresenter> Logger { get; set; } = null!;

    /// <summary>
    /// Open dialogs in stacking order, with index 0 at the bottom and the last entry topmost;
    /// rendering, aria state and interactivity all derive from position here, and entries leave
    /// only through CompleteDismissalAsync.
    /// </summary>
    private readonly List<DialogEntry> _dialogs = new();
    private WebDialogService? _dialogService;
    /// <summary>
    /// Optional helper handed a predicate and DismissTopmostAsync so it can close the topmost
    /// dialog from outside; stays null when not registered.
    /// </summary>
    private DialogDismissal? _dismissal;
    /// <summary>
    /// Kept so DisposeAsync can detach with the same delegate instance that was attached.
    /// </summary>
    private Func<bool>? _attachedAnyOpen;
    private IActiveWindowTracker? _activeWindowTracker;
    private IWindowContext? _windowContext;
    /// <summary>
    /// Loaded on first render or lazily by PresentAsync, whichever runs first; until it exists,
    /// script calls are skipped.
    /// </summary>
    private IJSObjectReference? _module;
    private DotNetObjectReference<DialogPresenter>? _selfReference;
    /// <summary>
    /// Set once the portal reports rendered content; from then on every render presents pending
    /// entries, since their element references only exist after rendering.
    /// </summary>
    private bool _portalReady;

    /// <summary>
    /// Per-dialog state whose flags only ever go from false to true: Presented once script received
    /// the elements, Dismissing once a dismiss began, Completed once removal ran, which blocks a
    /// second completion.
    /// </summary>
    private sealed class DialogEntry
    {
        public DialogEntry(DialogConfiguration configuration)
        {
            Configuration = configuration;
        }

        public DialogConfiguration Configuration { get; }

        public ElementReference ViewReference { get; set; }

        public ElementReference TravelReference { get; set; }

        public ElementReference SurfaceReference { get; set; }

        public bool Presented { get; set; }

        public bool Dismissing { get; set; }

        public bool Completed { get; set; }

        /// <summary>
        /// Captured so MayCloseAsync can reach the content instance.
        /// </summary>
        public DynamicComponent? Component { get; set; }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Dialogs render through a Portal whose AfterContentRendered callback marks this presenter
        // ready to present.
        builder.OpenComponent<Portal>(0);
        builder.AddComponentParameter(1, "AfterContentRendered", EventCallback.Factory.Create(this, OnPortalReadyAsync));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderDialogs);
        builder.CloseComponent();
    }

    private void RenderDialogs(RenderTreeBuilder builder)
    {
        foreach (var entry in _dialogs)
        {
            // Only the topmost layer is modal, exposed to assistive technology and not inert;
            // lower layers are marked stacked, hidden and inert.
            var topmost = IsTopmost(entry);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "cor-dialog-view " + (topmost ? "topmost" : "stacked"));
            builder.AddAttribute(5, "data-stack-depth", StackDepth(entry));
            builder.AddAttribute(6, "role", "dialog");
            builder.AddAttribute(7, "aria-modal", topmost ? "true" : "false");
            builder.AddAttribute(8, "aria-hidden", topmost ? "false" : "true");
            builder.AddAttribute(9, "aria-label", AccessibleTitle(entry));
            builder.AddAttribute(10, "inert", !topmost);
            builder.AddAttribute(11, "tabindex", "-1");
            builder.AddAttribute(12, ScopeAttribute);
            // Keyed by dialog id so removing a lower dialog does not make the renderer reuse
            // another dialog's elements, captured references or component state.
            builder.SetKey(entry.Configuration.Id);
            builder.AddElementReferenceCapture(13, reference => entry.ViewReference = reference);
            builder.AddMarkupContent(14, "<div class=\"cor-dialog-backdrop\" b-s8gcgvz4nx></div>\r\n            ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "cor-dialog-travel");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BackdropClickedAsync(entry)));
            builder.AddAttribute(18, ScopeAttribute);
            builder.AddElementReferenceCapture(19, reference => entry.TravelReference = reference);
            builder.AddMarkupContent(20, "<div class=\"cor-dialog-stop cor-dialog-stop-before\" data-dialog-position=\"dismiss\" b-s8gcgvz4nx></div>\r\n                ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cor-dialog-stop cor-dialog-stop-open");
            builder.AddAttribute(23, "data-dialog-position", "open");
            builder.AddAttribute(24, ScopeAttribute);

            builder.OpenElement(25, "section");
            builder.AddAttribute(26, "class", "cor-dialog-surface");
            builder.AddAttribute(27, "style", GetDialogStyle(entry.Configuration));
            // Stops clicks inside the dialog from reaching the travel element's handler, which
            // would otherwise treat them as backdrop clicks.
            builder.AddEventStopPropagationAttribute(28, "onclick", true);
            builder.AddAttribute(29, ScopeAttribute);
            builder.AddElementReferenceCapture(30, reference => entry.SurfaceReference = reference);

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "cor-dialog-body");
            builder.AddAttribute(33, ScopeAttribute);

            // Content receives the dialog's handle as a cascading value named Dialog and is
            // created from the configured component type and parameters.
            builder.OpenComponent<CascadingValue<DialogHandle>>(34);
            builder.AddComponentParameter(35, "Value", entry.Configuration.Handle);
            builder.AddComponentParameter(36, "Name", "Dialog");
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DynamicComponent>(38);
                content.AddComponentParameter(39, "Type", entry.Configuration.ComponentType);
                content.AddComponentParameter(40, "Parameters", entry.Configuration.Parameters);
                content.AddComponentReferenceCapture(41, component => entry.Component = (DynamicComponent)component);
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n                <div class=\"cor-dialog-stop cor-dialog-stop-after\" data-dialog-position=\"dismiss\" b-s8gcgvz4nx></div>");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n            <div class=\"cor-dialog-edge-guard\" aria-hidden=\"true\" b-s8gcgvz4nx></div>");
            builder.CloseElement();
        }
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Without a WebDialogService the presenter stays idle: no events are subscribed and no
        // dismissal helper is attached.
        _dialogService = Services.GetService<WebDialogService>();
        Logger.LogDebug("DialogPresenter initialized; service instance = {InstanceId}", _dialogService?.GetHashCode().ToString() ?? "null");
        if (_dialogService is null)
        {
            return;
        }

        _activeWindowTracker = Services.GetService<IActiveWindowTracker>();
        _windowContext = Services.GetService<IWindowContext>();
        _dialogService.DialogRequested += OnDialogRequestedAsync;
        _dialogService.DialogCloseRequested += OnDialogCloseRequestedAsync;

        _dismissal = Services.GetService<DialogDismissal>();
        _attachedAnyOpen = () => _dialogs.Count > 0;
        _dismissal?.Attach(_attachedAnyOpen, DismissTopmostAsync);
    }

    /// <summary>
    /// True when no active window is known or the window context is missing or unavailable;
    /// otherwise only when this window's id equals the active id, so active id W2 seen from window
    /// W1 gives false.
    /// </summary>
    private bool IsTargetOfNewDialogs()
    {
        var activeId = _activeWindowTracker?.ActiveWindowId;
        if (activeId is null || _windowContext is null || !_windowContext.IsAvailable)
        {
            return true;
        }

        return _windowContext.Config.Id == activeId;
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _module = await Js.InvokeAsync<IJSObjectReference>(
                "import",
                "./_content/CorUI/Controls/DialogPresenter.razor.js");
            await _module.InvokeVoidAsync("initialize");
        }

        // Each render after the portal is ready presents entries rendered since, because their
        // element references are now set.
        if (_portalReady)
        {
            await PresentPendingDialogsAsync();
        }
    }

    private Task OnDialogRequestedAsync(DialogConfiguration configuration)
    {
        // Marshals onto the component's dispatcher so the list and render state change on the
        // renderer's context.
        return InvokeAsync(async () =>
        {
            try
            {
                Logger.LogDebug(
                    "Dialog {DialogId} requested; target={IsTarget}, portalReady={PortalReady}",
                    configuration.Id,
                    IsTargetOfNewDialogs(),
                    _portalReady);

                // A window that is not the current target only takes dialogs marked
                // PresentInAnyWindow, and TryClaim ensures a single presenter shows each dialog;
                // an inactive window with PresentInAnyWindow false leaves the dialog unclaimed.
                var viaAnyWindow = !IsTargetOfNewDialogs();
                if ((!viaAnyWindow || configuration.PresentInAnyWindow)
                    && _dialogService?.TryClaim(configuration.Id) == true)
                {
                    if (configuration.SingleInstance)
                    {
                        // Single-instance dialogs replace any still-open dialog of the same
                        // component type, which is dismissed first with the service notified.
                        var existing = _dialogs.FirstOrDefault(open =>
                            !open.Completed
                            && open.Configuration.ComponentType == configuration.ComponentType);
                        if (existing is not null)
                        {
                            await DismissAsync(existing, true);
                        }
                    }

                    var entry = new DialogEntry(configuration);
                    _dialogs.Add(entry);
                    // Rendering captures the entry's element references; presentation follows in
                    // the next after-render pass once the portal is ready.
                    StateHasChanged();
                    await UpdateLayerInteractivityAsync();
                    // The dialog was taken by a window that is not the active target, so that
                    // window is shown.
                    if (viaAnyWindow)
                    {
                        await BringWindowForwardAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the task returned to the event raiser does not fault.
                Logger.LogError(ex, "Presenting dialog {DialogId} failed", configuration.Id);
            }
        });
    }

    private async Task BringWindowForwardAsync()
    {
        if (_windowContext is not { IsAvailable: true })
        {
            return;
        }

        // Only a window service that also implements IWindowVisibilityController can show the
        // window; otherwise nothing happens.
        if (Services.GetService<IWindowService>() is IWindowVisibilityController controller)
        {
            await controller.ShowWindow(_windowContext.Config.Id);
        }
    }

    /// <summary>
    /// When this window is the target, it claims every dialog the service still lists as unclaimed
    /// before presenting all pending entries.
    /// </summary>
    private async Task OnPortalReadyAsync()
    {
        _portalReady = true;
        if (_dialogService is not null && IsTargetOfNewDialogs())
        {
            foreach (var configuration in _dialogService.Unclaimed())
            {
                if (_dialogService.TryClaim(configuration.Id))
                {
                    Logger.LogDebug("Dialog {DialogId} taken over by a window that became ready", configuration.Id);
                    _dialogs.Add(new DialogEntry(configuration));
                }
            }

            StateHasChanged();
            await UpdateLayerInteractivityAsync();
        }

        await PresentPendingDialogsAsync();
    }

    /// <summary>
    /// Service-initiated close: the content is not asked whether it may close and the service is
    /// not notified back.
    /// </summary>
    private Task OnDialogCloseRequestedAsync(string dialogId)
    {
        return InvokeAsync(async () =>
        {
            var entry = FindEntry(dialogId);
            if (entry is not null)
            {
                await DismissAsync(entry, notifyService: false);
            }
        });
    }

    private async Task PresentAsync(DialogEntry entry)
    {
        // Guards against presenting twice, presenting a closing entry, or presenting one removed
        // during an earlier await.
        if (entry.Presented || entry.Completed || !_dialogs.Contains(entry))
        {
            return;
        }

        // Set before any await so an overlapping PresentPendingDialogsAsync pass does not present
        // the same entry again.
        entry.Presented = true;
        _module ??= await Js.InvokeAsync<IJSObjectReference>(
            "import",
            "./_content/CorUI/Controls/DialogPresenter.razor.js");
        // One object reference serves all dialogs; the dialog id passed with it lets the module
        // call the JSInvokable methods below for the right entry.
        _selfReference ??= DotNetObjectReference.Create(this);

        await _module.InvokeVoidAsync(
            "present",
            entry.ViewReference,
            entry.TravelReference,
            entry.SurfaceReference,
            _selfReference,
            entry.Configuration.Id,
            entry.Configuration.DismissWithEscape,
            IsTopmost(entry));
    }

    private async Task PresentPendingDialogsAsync()
    {
        // Starts all pending presentations together; ToArray runs the selection immediately, so
        // enumeration is finished before any presentation awaits.
        await Task.WhenAll(_dialogs
            .Where(entry => !entry.Presented && !entry.Completed)
            .Select(PresentAsync)
            .ToArray());
    }

    private async Task BackdropClickedAsync(DialogEntry entry)
    {
        // Only the topmost dialog with BackdropDismissable closes; the content is asked last, so
        // it is never consulted for a click that would be ignored anyway.
        var mayClose = IsTopmost(entry) && entry.Configuration.BackdropDismissable;
        if (mayClose)
        {
            mayClose = await MayCloseAsync(entry);
        }

        if (mayClose)
        {
            await DismissAsync(entry, notifyService: true);
        }
    }

    /// <summary>
    /// Called from script with a dialog id; a veto from the content runs restore, otherwise removal
    /// completes directly without a further script dismiss call.
    /// </summary>
    [JSInvokable]
    public async Task OnTravelDismissed(string dialogId)
    {
        var entry = FindEntry(dialogId);
        if (entry is null)
        {
            return;
        }

        if (!await MayCloseAsync(entry))
        {
            await RestoreAsync(entry);
            return;
        }

        await CompleteDismissalAsync(entry, notifyService: true);
    }

    [JSInvokable]
    public async Task OnEscapePressed(string dialogId)
    {
        var entry = FindEntry(dialogId);
        // Only the topmost dialog whose configuration allows Escape closes; an unknown id does
        // nothing.
        var mayClose = entry is not null && IsTopmost(entry) && entry.Configuration.DismissWithEscape;
        if (mayClose)
        {
            mayClose = await MayCloseAsync(entry!);
        }

        if (mayClose)
        {
            await DismissAsync(entry!, notifyService: true);
        }
    }

    /// <summary>
    /// Asks the dialog's content whether the dialog may close.
    /// </summary>
    /// <remarks>
    /// A content that fails while deciding does not block the dialog from closing.
    /// </remarks>
    private async Task<bool> MayCloseAsync(DialogEntry entry)
    {
        // Entries already closing or completed, and content that is not a CorDialog, are never
        // vetoed.
        if (entry.Dismissing || entry.Completed || entry.Component?.Instance is not CorDialog dialog)
        {
            return true;
        }

        try
        {
            return await dialog.OnClosingAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Dialog {DialogId} threw while being asked whether it may close", entry.Configuration.Id);
            return true;
        }
    }

    private async Task RestoreAsync(DialogEntry entry)
    {
        // Restore needs the module and a presented entry that is still open.
        if (_module is null || !entry.Presented || entry.Completed)
        {
            return;
        }

        await _module.InvokeVoidAsync("restore", entry.TravelReference);
    }

    private async Task DismissAsync(DialogEntry entry, bool notifyService)
    {
        if (entry.Dismissing || entry.Completed)
        {
            return;
        }

        // Marked before awaiting script so overlapping triggers return early and MayCloseAsync
        // answers true for this entry.
        entry.Dismissing = true;
        // An unpresented entry has no script state, so only completion runs.
        if (_module is not null && entry.Presented)
        {
            await _module.InvokeVoidAsync("dismiss", entry.TravelReference);
        }

        await CompleteDismissalAsync(entry, notifyService);
    }

    private async Task CompleteDismissalAsync(DialogEntry entry, bool notifyService)
    {
        if (entry.Completed || _dialogService is null)
        {
            return;
        }

        entry.Completed = true;
        // Read before removal; when the closing dialog was on top, the entry below it becomes the
        // new top.
        var wasTopmost = IsTopmost(entry);
        var revealedEntry = wasTopmost ? EntryBelow(entry) : null;
        if (_module is not null)
        {
            if (revealedEntry is { Presented: true })
            {
                // The revealed entry gets setTopmost with false as third argument first; if
                // dispose then returns false, the call repeats with true.
                await _module.InvokeVoidAsync("setTopmost", revealedEntry.TravelReference, true, false);
            }

            var restoreFocus = entry.Presented
                && await _module.InvokeAsync<bool>("dispose", entry.TravelReference, wasTopmost);
            if (wasTopmost && !restoreFocus && revealedEntry is { Presented: true })
            {
                await _module.InvokeVoidAsync("setTopmost", revealedEntry.TravelReference, true, true);
            }
        }

        // Removed only after the script calls, so IsTopmost and EntryBelow above still saw the
        // entry in place.
        _dialogs.Remove(entry);

        await InvokeAsync(StateHasChanged);
        await UpdateLayerInteractivityAsync();
        // The service is told last, after the entry has left the stack and the layers were
        // resynced.
        if (notifyService)
        {
            _dialogService.NotifyDialogClosed(entry.Configuration.Id);
        }
    }

    private async Task UpdateLayerInteractivityAsync()
    {
        if (_module is null)
        {
            return;
        }

        // Snapshot with ToList because the awaits inside the loop let the list change.
        foreach (var entry in _dialogs.Where(entry => entry.Presented && !entry.Completed).ToList())
        {
            await _module.InvokeVoidAsync("setTopmost", entry.TravelReference, IsTopmost(entry), false);
        }
    }

    private DialogEntry? FindEntry(string dialogId)
    {
        return _dialogs.FirstOrDefault(entry => entry.Configuration.Id == dialogId);
    }

    private DialogEntry? EntryBelow(DialogEntry entry)
    {
        var index = _dialogs.IndexOf(entry);
        // Index 0 has nothing below it, and an entry missing from the list gives -1, so both yield
        // null.
        return index <= 0 ? null : _dialogs[index - 1];
    }

    private bool IsTopmost(DialogEntry entry)
    {
        // With dialogs A then B, only B is topmost; an empty list has no topmost entry.
        return _dialogs.Count > 0 && _dialogs[^1] == entry;
    }

    /// <summary>
    /// Returns false with no dialogs, when the top one is already closing, or when its content
    /// vetoes; true once it was dismissed.
    /// </summary>
    private async Task<bool> DismissTopmostAsync()
    {
        if (_dialogs.Count == 0)
        {
            return false;
        }

        var entry = _dialogs[^1];
        if (entry.Dismissing || entry.Completed || !await MayCloseAsync(entry))
        {
            return false;
        }

        await DismissAsync(entry, notifyService: true);
        return true;
    }

    private string? AccessibleTitle(DialogEntry entry)
    {
        // Blank titles give null, which leaves the aria-label attribute out.
        return string.IsNullOrWhiteSpace(entry.Configuration.Title) ? null : entry.Configuration.Title;
    }

    private int StackDepth(DialogEntry entry)
    {
        // Distance from the top, capped at 3: with five dialogs the top has 0, the next 1, then 2,
        // and the bottom two both 3.
        return Math.Min(3, _dialogs.Count - 1 - _dialogs.IndexOf(entry));
    }

    private static string GetDialogStyle(DialogConfiguration configuration)
    {
        // Non-positive sizes mean auto and missing maxima fall back to 800 by 900 pixels, further
        // capped by the viewport; Width 0 with MaxWidth null gives width auto and max width
        // min(800px, calc(100vw - 2rem)).
        var width = configuration.Width > 0 ? $"{configuration.Width}px" : "auto";
        var height = configuration.Height > 0 ? $"{configuration.Height}px" : "auto";
        var maxWidth = configuration.MaxWidth ?? 800;
        var maxHeight = configuration.MaxHeight ?? 900;

        return $"--cor-dialog-width:{width};" +
            $"--cor-dialog-height:{height};" +
            $"--cor-dialog-min-width:{configuration.MinWidth}px;" +
            $"--cor-dialog-min-height:{configuration.MinHeight}px;" +
            $"--cor-dialog-max-width:min({maxWidth}px, calc(100vw - 2rem));" +
            $"--cor-dialog-max-height:min({maxHeight}px, calc(100dvh - 4rem))";
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first so no new requests arrive while script state is torn down.
        if (_dialogService is not null)
        {
            _dialogService.DialogRequested -= OnDialogRequestedAsync;
            _dialogService.DialogCloseRequested -= OnDialogCloseRequestedAsync;
        }

        if (_attachedAnyOpen is not null)
        {
            _dismissal?.Detach(_attachedAnyOpen);
        }

        // A disconnected script runtime ends this cleanup without throwing; the object reference
        // below is still disposed.
        try
        {
            if (_module is not null)
            {
                // Each presented dialog's script state is released with false as second argument
                // before the module itself is disposed.
                foreach (var entry in _dialogs.Where(entry => entry.Presented))
                {
                    await _module.InvokeVoidAsync("dispose", entry.TravelReference, false);
                }

                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }

        _selfReference?.Dispose();
    }
}
