using CorUI.Services.ViewStorage;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace CorUI.Controls;

/// <summary>
/// A primary content area with a resizable/collapsible bottom panel.
/// Drag the divider to resize; the panel's open state and last-expanded height are persisted to
/// <see cref="IViewStorage"/> so they survive a restart.
/// </summary>
public partial class VerticalSplitView : ComponentBase, IAsyncDisposable
{
    private const string _heightSuffix = "-vsplit-height";
    private const string CollapsedSuffix = "-vsplit-collapsed";

    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private IViewStorage ViewStorage { get; set; } = null!;

    /// <summary>Primary content (above the bottom panel).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Bottom panel content, rendered below the panel's header strip.</summary>
    [Parameter] public RenderFragment? BottomPanel { get; set; }

    /// <summary>Optional header content rendered next to the bottom-panel toggle inside the panel chrome strip.</summary>
    [Parameter] public RenderFragment? HeaderContent { get; set; }

    /// <summary>Optional custom content for the toggle button (defaults to the "panel-bottom" icon).</summary>
    [Parameter] public RenderFragment? ToggleIcon { get; set; }

    /// <summary>Show the toggle button in the panel-strip.</summary>
    [Parameter] public bool ShowToggle { get; set; } = true;

    /// <summary>Tooltip/title for the toggle button.</summary>
    [Parameter] public string ToggleTitle { get; set; } = "Toggle bottom panel";

    /// <summary>Initial height when nothing has been persisted yet (pixels).</summary>
    [Parameter] public float DefaultBottomHeight { get; set; } = 200;

    /// <summary>Minimum bottom-panel height when dragging (pixels).</summary>
    [Parameter] public float MinBottomHeight { get; set; } = 80;

    /// <summary>Maximum bottom-panel height when dragging (pixels).</summary>
    [Parameter] public float MaxBottomHeight { get; set; } = 1600;

    /// <summary>Minimum height of the main content area, so the main content never gets squeezed.</summary>
    [Parameter] public float MinMainHeight { get; set; }

    private string? RootStyle =>
        MinMainHeight > 0
            ? "--vertical-split-min-main:" + MinMainHeight.ToString("0.##", CultureInfo.InvariantCulture) + "px;"
            : null;

    /// <summary>Storage key prefix for the persisted state.</summary>
    [Parameter] public string StorageKey { get; set; } = "VerticalSplitView";

    /// <summary>Two-way binding for the bottom panel's open state.</summary>
    [Parameter] public bool? BottomOpen { get; set; }

    /// <summary>Callback for the bottom panel's open state.</summary>
    [Parameter] public EventCallback<bool> BottomOpenChanged { get; set; }

    private bool _isOpen = true;
    private float _currentHeight;
    private float _lastExpandedHeight;

    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<VerticalSplitView>? _dotNetRef;
    private ElementReference _rootRef;

    private readonly VerticalSplitViewContext _context;

    public VerticalSplitView()
    {
        _context = new VerticalSplitViewContext(this);
    }

    internal bool IsBottomOpen => _isOpen;
    internal float BottomHeight => _isOpen ? _currentHeight : 0;

    private string HeightStorageKey =>
        string.IsNullOrWhiteSpace(StorageKey) ? $"VerticalSplitView{_heightSuffix}" : $"{StorageKey}{_heightSuffix}";

    private string CollapsedStorageKey =>
        string.IsNullOrWhiteSpace(StorageKey) ? $"VerticalSplitView{CollapsedSuffix}" : $"{StorageKey}{CollapsedSuffix}";

    private float EffectiveDefault => MathF.Max(DefaultBottomHeight, MinBottomHeight);

    private string BottomChromeStyle =>
        "--vertical-split-body:" + (_isOpen ? _currentHeight : 0f).ToString("0.##", CultureInfo.InvariantCulture) + "px;";

    /// <summary>
    /// Order matters: defaults first, then stored values, then the bound BottomOpen, and the height
    /// is clamped last so every source ends up within the min and max.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _lastExpandedHeight = EffectiveDefault;
        _currentHeight = EffectiveDefault;

        if (ViewStorage != null)
        {
            try
            {
                var savedHeight = await ViewStorage.GetFloat(HeightStorageKey);
                // A stored height below the minimum, such as the 0 a missing key may read as, is
                // ignored so the default stays; anything larger is capped at MaxBottomHeight.
                if (savedHeight >= MinBottomHeight)
                    _lastExpandedHeight = MathF.Min(savedHeight, MaxBottomHeight);

                var savedCollapsed = await ViewStorage.GetBool(CollapsedStorageKey);
                _isOpen = !savedCollapsed;
            }
            catch
            {
                // Defaults already applied above; no prior state or storage unavailable.
            }
        }

        // Bound parameter overrides storage.
        if (BottomOpen.HasValue)
            _isOpen = BottomOpen.Value;

        // A closed panel has a current height of 0 and keeps its size in _lastExpandedHeight for
        // the next open.
        _currentHeight = _isOpen
            ? Math.Clamp(_lastExpandedHeight, MinBottomHeight, MaxBottomHeight)
            : 0;
        if (_isOpen) _lastExpandedHeight = _currentHeight;
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // Two-way binding: apply the bound value without notifying (the bound value is the source of truth).
        if (BottomOpen.HasValue && BottomOpen.Value != _isOpen)
            await SetBottomOpenCoreAsync(BottomOpen.Value, persist: true, notify: false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The JS drag handler needs the rendered root element, so it can only be registered after
        // the first render.
        if (!firstRender) return;

        try
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            var module = await GetJsModuleAsync();
            await module.InvokeVoidAsync("registerDrag", _dotNetRef, _rootRef);
        }
        catch
        {
            // Drag disabled, but the toggle still works.
        }
    }

    /// <summary>
    /// Called from JS when a drag ends. The script may collapse or open the panel by dragging, so
    /// all three values come back from it and replace the local state.
    /// </summary>
    [JSInvokable]
    public async Task OnDragEndAsync(float currentHeight, bool isOpen, float lastExpandedHeight, bool openAtDragStart)
    {
        _currentHeight = currentHeight;
        _isOpen = isOpen;
        _lastExpandedHeight = lastExpandedHeight;

        PersistState();
        await InvokeAsync(StateHasChanged);
        // Only a drag that crossed between open and closed raises BottomOpenChanged; a plain
        // resize just persists the height.
        if (openAtDragStart != isOpen)
        {
            await NotifyOpenChangedAsync();
        }
    }

    private async Task<IJSObjectReference> GetJsModuleAsync()
    {
        // The module is imported once and cached; DisposeAsync releases it.
        _jsModule ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/VerticalSplitView.razor.js");
        return _jsModule;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_jsModule is not null)
                await _jsModule.InvokeVoidAsync("unregisterDrag", _rootRef);
        }
        catch
        {
            // Best-effort cleanup.
        }
        // The object reference is released after unregisterDrag so JS can no longer call into a
        // disposed component.
        _dotNetRef?.Dispose();
        _dotNetRef = null;
        if (_jsModule is not null)
        {
            await _jsModule.DisposeAsync();
            _jsModule = null;
        }
    }

    private async Task ToggleAsync()
    {
        await SetBottomOpenAsync(!_isOpen);
    }

    /// <summary>Toggles the bottom panel open/closed and persists the new state.</summary>
    public async Task ToggleBottomAsync()
    {
        await SetBottomOpenAsync(!_isOpen);
    }

    /// <summary>Opens or closes the bottom panel, persisting the new state.</summary>
    public async Task SetBottomOpenAsync(bool open)
    {
        await SetBottomOpenCoreAsync(open, persist: true, notify: true);
    }

    private async Task SetBottomOpenCoreAsync(bool open, bool persist, bool notify)
    {
        var wasOpen = _isOpen;
        _isOpen = open;

        if (_isOpen)
        {
            // Reopening after a stored or dragged height below the minimum falls back to the
            // default. With default 200, min 80 and last 50, the panel opens at 200.
            _currentHeight = Math.Clamp(_lastExpandedHeight < MinBottomHeight ? EffectiveDefault : _lastExpandedHeight, MinBottomHeight, MaxBottomHeight);
            _lastExpandedHeight = _currentHeight;
        }
        else
        {
            // The height is saved before it is zeroed, so closing and reopening restores the same
            // size.
            _lastExpandedHeight = MathF.Max(_currentHeight, MinBottomHeight);
            _currentHeight = 0;
        }

        if (persist) PersistState();
        StateHasChanged();

        if (notify && wasOpen != _isOpen)
        {
            await NotifyOpenChangedAsync();
        }
    }

    private void PersistState()
    {
        if (ViewStorage is null) return;
        try
        {
            ViewStorage.SetBool(CollapsedStorageKey, !_isOpen);
            ViewStorage.SetFloat(HeightStorageKey, Math.Clamp(_lastExpandedHeight, MinBottomHeight, MaxBottomHeight));
        }
        catch
        {
            // Storage unavailable; persistence is best-effort.
        }
    }

    private Task NotifyOpenChangedAsync()
    {
        if (!BottomOpenChanged.HasDelegate) return Task.CompletedTask;
        // If the bound value already matches, the callback is skipped to avoid a needless round
        // trip through the parent.
        if (BottomOpen.HasValue && BottomOpen.Value == _isOpen)
            return Task.CompletedTask;
        return BottomOpenChanged.InvokeAsync(_isOpen);
    }
}
