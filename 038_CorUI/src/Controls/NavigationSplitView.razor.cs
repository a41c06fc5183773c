/*
 * Code-behind for a layout with a main content area between a primary and a secondary sidebar,
 * each resizable, collapsible and optionally shown as a mobile drawer. Each pane's width and
 * collapsed flag live in a nested SplitSidebarState. It is reconfigured from parameters on every
 * parameter set, loaded from view storage during initialization, and written back after each
 * change. Once initialization has finished, a JS module is imported after render and drag and
 * drawer-gesture handlers are registered on the root element; the script reports results through
 * the JSInvokable methods. Bound PrimaryCollapsed/SecondaryCollapsed values override stored state,
 * and every state change replaces the content context with a fresh instance.
 */
using CorUI.Services.ViewStorage;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace CorUI.Controls;

public partial class NavigationSplitView : IAsyncDisposable
{
    /// <summary>
    /// Never mutated; RefreshContentContext swaps in a new instance built from this component after
    /// each drawer, collapse or drag change.
    /// </summary>
    private NavigationSplitViewContext _contentContext;
    private readonly SplitSidebarState _primary;
    private readonly SplitSidebarState _secondary;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<NavigationSplitView>? _objRef;
    private ElementReference _rootRef;
    /// <summary>
    /// Set only after both JS registrations succeed; it stops re-registration on later renders and
    /// gates unregistering in DisposeAsync.
    /// </summary>
    private bool _dragRegistered;
    /// <summary>
    /// Stays false until stored layout and controlled parameters are applied, so JS handlers are
    /// not registered against unloaded state.
    /// </summary>
    private bool _isReady = false;
    /// <summary>
    /// Drawer flags are separate from the collapsed state; ToggleDrawer and OpenDrawer leave at
    /// most one of the two set.
    /// </summary>
    private bool _primaryDrawerOpen;
    private bool _secondaryDrawerOpen;

    [Parameter] public bool PrimarySidebarEnabled { get; set; } = true;
    [Parameter] public bool SecondarySidebarEnabled { get; set; } = true;
    [Parameter] public bool PrimarySidebarCollapsible { get; set; } = true;
    [Parameter] public bool SecondarySidebarCollapsible { get; set; } = true;
    [Parameter] public string PrimarySidebarLabel { get; set; } = "Toggle sidebar";
    [Parameter] public string SecondarySidebarLabel { get; set; } = "Toggle sidebar";
    [Parameter] public string CloseDrawerLabel { get; set; } = "Close";

    /// <summary>
    /// Null falls back to 300 inside SplitSidebarState.Configure.
    /// </summary>
    [Parameter] public float? PrimarySidebarInitialWidth { get; set; } = 300;
    [Parameter] public float PrimarySidebarMinWidth { get; set; } = 160;
    [Parameter] public float PrimarySidebarMaxWidth { get; set; } = 800;
    /// <summary>
    /// A blank or whitespace key falls back to this same default; "-width" and "-collapsed" are
    /// appended to form the two storage keys.
    /// </summary>
    [Parameter] public string PrimaryStorageKey { get; set; } = "NavigationSplitView-primary";

    [Parameter] public float? SecondarySidebarInitialWidth { get; set; } = 300;
    [Parameter] public float SecondarySidebarMinWidth { get; set; } = 160;
    [Parameter] public float SecondarySidebarMaxWidth { get; set; } = 800;
    [Parameter] public string SecondaryStorageKey { get; set; } = "NavigationSplitView-secondary";
    [Parameter] public bool SecondarySidebarInitialCollapsed { get; set; } = true;

    [Inject] private IViewStorage ViewStorage { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    [Parameter] public RenderFragment? ToolbarNavigationButton { get; set; }
    [Parameter] public RenderFragment? PrimarySidebarHeader { get; set; }
    [Parameter] public RenderFragment? SecondarySidebarHeader { get; set; }
    [Parameter] public RenderFragment? PrimarySidebarIcon { get; set; }
    [Parameter] public RenderFragment? PrimarySidebar { get; set; }
    [Parameter] public RenderFragment? Content { get; set; }
    [Parameter] public RenderFragment? SecondarySidebarIcon { get; set; }
    [Parameter] public RenderFragment? SecondarySidebar { get; set; }

    /// <summary>
    /// When non-null the pane is controlled: the value is applied at initialization and whenever it
    /// differs from the current state.
    /// </summary>
    [Parameter]
    public bool? PrimaryCollapsed { get; set; }

    [Parameter]
    public EventCallback<bool> PrimaryCollapsedChanged { get; set; }
    [Parameter]
    public bool PrimarySidebarInitialCollapsed { get; set; }

    [Parameter]
    public bool? SecondaryCollapsed { get; set; }

    [Parameter]
    public EventCallback<bool> SecondaryCollapsedChanged { get; set; }

    [Parameter] public bool MobileDrawers { get; set; }

    public bool IsSmallScreen { get; set; } = false;

    public NavigationSplitView()
    {
        // Lambdas defer reading the parameters, which are not yet assigned during construction;
        // Configure evaluates them while no expanded width is recorded.
        _primary = new SplitSidebarState(() => PrimarySidebarInitialCollapsed);
        _secondary = new SplitSidebarState(() => SecondarySidebarInitialCollapsed);

        _contentContext = new(this);
    }

    internal bool HasPrimarySidebar => PrimarySidebar is not null && PrimarySidebarEnabled;
    internal bool HasSecondarySidebar => SecondarySidebar is not null && SecondarySidebarEnabled;
    /// <summary>
    /// A non-collapsible sidebar reports expanded even if its underlying state says collapsed.
    /// </summary>
    internal bool PrimarySidebarCollapsed => PrimarySidebarCollapsible && _primary.Collapsed;
    internal float PrimarySidebarWidth => _primary.Width;
    internal bool SecondarySidebarCollapsed => SecondarySidebarCollapsible && _secondary.Collapsed;
    internal float SecondarySidebarWidth => _secondary.Width;
    internal bool PrimaryDrawerOpen => _primaryDrawerOpen;
    internal bool SecondaryDrawerOpen => _secondaryDrawerOpen;
    public bool AnyDrawerOpen => _primaryDrawerOpen || _secondaryDrawerOpen;

    public Task SetCollapsed(NavigationSplitViewPane pane, bool collapsed) => SetCollapsed(pane, collapsed, persistState: true, notify: true);

    /// <summary>
    /// Inverts the raw state flag, not PrimarySidebarCollapsed, so collapsibility is not considered
    /// here.
    /// </summary>
    public Task Toggle(NavigationSplitViewPane pane) => SetCollapsed(pane, !Pane(pane).Collapsed);

    /// <summary>
    /// Opening one drawer closes the other, but closing one leaves the other alone; e.g. primary
    /// open, toggling secondary gives secondary open and primary closed.
    /// </summary>
    public Task ToggleDrawer(NavigationSplitViewPane pane)
    {
        if (pane == NavigationSplitViewPane.Primary)
        {
            _primaryDrawerOpen = !_primaryDrawerOpen;
            if (_primaryDrawerOpen)
                _secondaryDrawerOpen = false;
        }
        else
        {
            _secondaryDrawerOpen = !_secondaryDrawerOpen;
            if (_secondaryDrawerOpen)
                _primaryDrawerOpen = false;
        }

        RefreshContentContext();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets exactly the requested drawer open and the other closed, whatever their previous values.
    /// </summary>
    public Task OpenDrawer(NavigationSplitViewPane pane)
    {
        _primaryDrawerOpen = pane == NavigationSplitViewPane.Primary;
        _secondaryDrawerOpen = pane == NavigationSplitViewPane.Secondary;
        RefreshContentContext();
        StateHasChanged();
        return Task.CompletedTask;
    }

    public Task CloseDrawers()
    {
        // Early return skips a needless re-render when nothing is open.
        if (!_primaryDrawerOpen && !_secondaryDrawerOpen)
            return Task.CompletedTask;

        _primaryDrawerOpen = false;
        _secondaryDrawerOpen = false;
        RefreshContentContext();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order matters: bounds and storage keys must exist before loading, and controlled parameters
    /// are applied after loading so bound values win over stored ones.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        ConfigureSidebars();

        // Storage offering synchronous reads is used directly; otherwise the async load runs.
        if (!TryLoadStoredLayout())
            await LoadStoredLayout();

        ApplyControlledParameters();
        _isReady = true;
    }

    /// <summary>
    /// Reconfiguring on every parameter set re-clamps widths when bounds change. Controlled values
    /// are applied and persisted without notifying, so the parent is not handed back its own value.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        ConfigureSidebars();

        if (PrimaryCollapsed.HasValue && PrimaryCollapsed.Value != _primary.Collapsed)
            await SetCollapsed(NavigationSplitViewPane.Primary, PrimaryCollapsed.Value, persistState: true, notify: false);

        if (SecondaryCollapsed.HasValue && SecondaryCollapsed.Value != _secondary.Collapsed)
            await SetCollapsed(NavigationSplitViewPane.Secondary, SecondaryCollapsed.Value, persistState: true, notify: false);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Until registration succeeds this runs after every render; exceptions are swallowed, so a
        // failed attempt is simply retried on the next render.
        if (!_isReady || _dragRegistered)
            return;

        try
        {
            _objRef = DotNetObjectReference.Create(this);
            var module = await GetJsModule();
            await module.InvokeVoidAsync("registerDrag", _objRef, _rootRef);
            await module.InvokeVoidAsync("registerDrawerGestures", _objRef, _rootRef);
            _dragRegistered = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called by the script when a drag ends. Any pane name other than "secondary" maps to the
    /// primary pane. The change callback fires only if the drag flipped the collapsed state.
    /// </summary>
    [JSInvokable]
    public async Task OnDragEnd(string paneName, float finalWidth, bool isCollapsed, float lastExpandedWidth, bool collapsedAtStart)
    {
        var pane = paneName == "secondary" ? NavigationSplitViewPane.Secondary : NavigationSplitViewPane.Primary;
        Pane(pane).ApplyDragResult(finalWidth, isCollapsed, lastExpandedWidth);

        PersistState();
        RefreshContentContext();
        // InvokeAsync dispatches the re-render onto the renderer's context, since this call
        // arrives from JS interop.
        await InvokeAsync(StateHasChanged);

        if (collapsedAtStart != isCollapsed)
            await NotifyCollapsedChanged(pane);
    }

    [JSInvokable]
    public async Task OpenDrawerFromGesture(string paneName)
    {
        // Gestures are ignored unless mobile drawers are enabled.
        if (!MobileDrawers)
            return;

        var pane = paneName == "secondary" ? NavigationSplitViewPane.Secondary : NavigationSplitViewPane.Primary;
        await OpenDrawer(pane);
    }

    [JSInvokable]
    public async Task CloseDrawersFromGesture()
    {
        if (MobileDrawers)
            await CloseDrawers();
    }

    /// <summary>
    /// Affects only the primary pane and collapses without zeroing Width, so the displayed width
    /// keeps its value while collapsed.
    /// </summary>
    [JSInvokable]
    public void VisibilityChangedDueToDragging(bool collapsed)
    {
        Pane(NavigationSplitViewPane.Primary).SetCollapsed(collapsed, false);
        RefreshContentContext();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handlers are unregistered only if registration completed; errors there are swallowed so the
    /// object reference and module are still released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_jsModule is not null && _dragRegistered)
            {
                await _jsModule.InvokeVoidAsync("unregisterDrag", _rootRef);
                await _jsModule.InvokeVoidAsync("unregisterDrawerGestures", _rootRef);
            }
        }
        catch
        {
        }

        _objRef?.Dispose();
        _objRef = null;

        if (_jsModule is not null)
        {
            await _jsModule.DisposeAsync();
            _jsModule = null;
        }
    }

    private void ConfigureSidebars()
    {
        _primary.Configure(PrimarySidebarInitialWidth, PrimarySidebarMinWidth, PrimarySidebarMaxWidth, StorageBaseKey(PrimaryStorageKey, "NavigationSplitView-primary"));
        _secondary.Configure(SecondarySidebarInitialWidth, SecondarySidebarMinWidth, SecondarySidebarMaxWidth, StorageBaseKey(SecondaryStorageKey, "NavigationSplitView-secondary"));
        // Runs after configuration so a non-collapsible pane can never start collapsed, even if
        // its initial-collapsed parameter is true.
        EnforceNonCollapsible();
    }

    private bool TryLoadStoredLayout()
    {
        // Returns false to send the caller to the async path when synchronous reads are not
        // available.
        if (ViewStorage is not IImmediateViewStorage immediateStorage)
            return false;

        _primary.Load(immediateStorage);
        // The primary pane is always loaded; the secondary only when it has content and is
        // enabled.
        if (HasSecondarySidebar)
            _secondary.Load(immediateStorage);

        return true;
    }

    private async Task LoadStoredLayout()
    {
        // Load failures are ignored, leaving the configured defaults in place.
        try { await _primary.Load(ViewStorage); } catch { }
        if (!HasSecondarySidebar)
            return;

        try { await _secondary.Load(ViewStorage); } catch { }
    }

    private void ApplyControlledParameters()
    {
        if (PrimaryCollapsed.HasValue)
            _primary.SetCollapsed(PrimaryCollapsed.Value);

        if (SecondaryCollapsed.HasValue)
            _secondary.SetCollapsed(SecondaryCollapsed.Value);

        // Enforced last so collapsibility overrides a bound collapsed value.
        EnforceNonCollapsible();
    }

    private void EnforceNonCollapsible()
    {
        if (!PrimarySidebarCollapsible)
            _primary.ForceOpen();
        if (!SecondarySidebarCollapsible)
            _secondary.ForceOpen();
    }

    private async Task<IJSObjectReference> GetJsModule()
    {
        if (_jsModule is not null)
            return _jsModule;

        // Imported lazily once and cached for both registration and disposal.
        _jsModule = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/NavigationSplitView.razor.js");
        return _jsModule;
    }

    private Task TogglePrimary() => Toggle(NavigationSplitViewPane.Primary);
    private Task ToggleSecondary() => Toggle(NavigationSplitViewPane.Secondary);

    private async Task SetCollapsed(NavigationSplitViewPane pane, bool collapsed, bool persistState, bool notify)
    {
        var state = Pane(pane);
        // The previous value is captured so the callback fires only on a real change; collapsing
        // an already collapsed pane notifies nothing.
        var previous = state.Collapsed;
        state.SetCollapsed(collapsed);

        if (persistState)
            PersistState();

        RefreshContentContext();
        StateHasChanged();

        if (notify && previous != state.Collapsed)
            await NotifyCollapsedChanged(pane);
    }

    private SplitSidebarState Pane(NavigationSplitViewPane pane) => pane == NavigationSplitViewPane.Secondary ? _secondary : _primary;

    private void RefreshContentContext() => _contentContext = new(this);

    private void PersistState()
    {
        // Storage errors are swallowed; the secondary pane is written only when present.
        try
        {
            _primary.Persist(ViewStorage);
            if (HasSecondarySidebar)
                _secondary.Persist(ViewStorage);
        }
        catch
        {
        }
    }

    private Task NotifyCollapsedChanged(NavigationSplitViewPane pane)
    {
        // Skipped when the bound value already equals the state. For an unbound pane (null) the
        // comparison is always unequal, so any attached delegate is invoked.
        if (pane == NavigationSplitViewPane.Primary)
            return PrimaryCollapsedChanged.HasDelegate && PrimaryCollapsed != _primary.Collapsed ? PrimaryCollapsedChanged.InvokeAsync(_primary.Collapsed) : Task.CompletedTask;

        return SecondaryCollapsedChanged.HasDelegate && SecondaryCollapsed != _secondary.Collapsed ? SecondaryCollapsedChanged.InvokeAsync(_secondary.Collapsed) : Task.CompletedTask;
    }

    private static string StorageBaseKey(string configuredKey, string fallbackKey) => string.IsNullOrWhiteSpace(configuredKey) ? fallbackKey : configuredKey;

    private const string WidthSuffix = "-width";
    private const string CollapsedSuffix = "-collapsed";

    /// <summary>
    /// Width is the displayed width and is 0 while collapsed; LastExpandedWidth remembers the width
    /// to restore on expand and is the value persisted.
    /// </summary>
    private sealed class SplitSidebarState
    {
        private readonly Func<bool> _defaultCollapsed;
        private float _defaultWidth = 300f;

        public SplitSidebarState(Func<bool> defaultCollapsed) => _defaultCollapsed = defaultCollapsed;

        public bool Collapsed { get; private set; }
        public float Width { get; private set; }
        public float LastExpandedWidth { get; private set; }
        public float MinWidth { get; private set; }
        public float MaxWidth { get; private set; }
        public string WidthStorageKey { get; private set; } = string.Empty;
        public string CollapsedStorageKey { get; private set; } = string.Empty;

        public bool IsOpen => !Collapsed;
        public string CssClass => Collapsed ? "collapsed" : string.Empty;
        /// <summary>
        /// Formatted with the invariant culture so CSS never receives a decimal comma.
        /// </summary>
        public string Style => $"--sidebar-width:{Format(Collapsed ? 0 : Width)}px;";
        public string MinWidthText => Format(MinWidth);
        public string WidthText => Format(Width);
        public string CollapsedValue => Collapsed ? "1" : "0";

        /// <summary>
        /// Bounds are normalised: min -10, max 100, initial null gives MinWidth 0, MaxWidth 100 and
        /// default width 100; min 200 with max 150 raises MaxWidth to 200. The initial-collapsed
        /// delegate is only consulted while no expanded width is recorded; later calls keep
        /// Collapsed and re-clamp the remembered width.
        /// </summary>
        public void Configure(float? initialWidth, float minWidth, float maxWidth, string storageBaseKey)
        {
            MinWidth = Math.Max(0f, minWidth);
            MaxWidth = Math.Max(MinWidth, maxWidth);
            _defaultWidth = Clamp(Math.Max(initialWidth ?? 300f, MinWidth));
            WidthStorageKey = storageBaseKey + WidthSuffix;
            CollapsedStorageKey = storageBaseKey + CollapsedSuffix;

            if (LastExpandedWidth <= 0)
            {
                LastExpandedWidth = _defaultWidth;
                Collapsed = _defaultCollapsed();
                Width = Collapsed ? 0 : LastExpandedWidth;
            }
            else
            {
                LastExpandedWidth = Clamp(LastExpandedWidth);
                Width = Collapsed ? 0 : LastExpandedWidth;
            }
        }

        /// <summary>
        /// Missing or non-positive stored widths are ignored, and a missing collapsed key keeps the
        /// current flag.
        /// </summary>
        public void Load(IImmediateViewStorage storage)
        {
            if (storage.TryGetFloat(WidthStorageKey, out var width) && width > 0)
                LastExpandedWidth = Clamp(width);

            if (storage.TryGetBool(CollapsedStorageKey, out var collapsed))
                Collapsed = collapsed;

            ApplyWidth();
        }

        /// <summary>
        /// Width is parsed with the invariant culture. The collapsed value accepts "true"/"false"
        /// or an integer, where any nonzero value means collapsed.
        /// </summary>
        public async Task Load(IViewStorage storage)
        {
            if (float.TryParse(await storage.GetString(WidthStorageKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width > 0)
                LastExpandedWidth = Clamp(width);

            var storedCollapsed = await storage.GetString(CollapsedStorageKey);
            if (bool.TryParse(storedCollapsed, out var collapsedBool))
                Collapsed = collapsedBool;
            else if (int.TryParse(storedCollapsed, out var collapsedInt))
                Collapsed = collapsedInt != 0;

            ApplyWidth();
        }

        public void Persist(IViewStorage storage)
        {
            // The stored width is never below MinWidth.
            storage.SetBool(CollapsedStorageKey, Collapsed);
            storage.SetFloat(WidthStorageKey, Math.Max(LastExpandedWidth, MinWidth));
        }

        /// <summary>
        /// With withWidthChange false, collapsing keeps the current Width instead of zeroing it.
        /// </summary>
        public void SetCollapsed(bool collapsed, bool withWidthChange = true)
        {
            if (collapsed)
                Collapse(withWidthChange);
            else
                Expand();
        }

        public void SetWidth(float width)
        {
            Width = Clamp(width);
            if (Width > 0)
                LastExpandedWidth = Width;
        }

        /// <summary>
        /// Values from the script are clamped here; a non-positive lastExpandedWidth keeps the
        /// existing remembered width.
        /// </summary>
        public void ApplyDragResult(float finalWidth, bool isCollapsed, float lastExpandedWidth)
        {
            Collapsed = isCollapsed;
            Width = isCollapsed ? 0 : Clamp(finalWidth);
            if (lastExpandedWidth > 0)
                LastExpandedWidth = Clamp(lastExpandedWidth);
        }

        private void Expand()
        {
            Collapsed = false;
            // A remembered width below the minimum is replaced by the default; e.g. min 160 and
            // remembered 100 expands to the default, say 300.
            LastExpandedWidth = Clamp(LastExpandedWidth < MinWidth ? _defaultWidth : LastExpandedWidth);
            Width = LastExpandedWidth;
        }

        private void Collapse(bool withWithChange = true)
        {
            Collapsed = true;
            if (withWithChange)
                Width = 0;
        }

        /// <summary>
        /// A pane with no remembered width opens at the default width.
        /// </summary>
        public void ForceOpen()
        {
            Collapsed = false;
            if (LastExpandedWidth <= 0)
                LastExpandedWidth = _defaultWidth;
            ApplyWidth();
        }

        private void ApplyWidth()
        {
            LastExpandedWidth = Clamp(LastExpandedWidth < MinWidth ? _defaultWidth : LastExpandedWidth);
            Width = Collapsed ? 0 : LastExpandedWidth;
        }

        /// <summary>
        /// Configure guarantees MaxWidth is at least MinWidth, which Math.Clamp requires; before
        /// Configure both are 0 and every value clamps to 0.
        /// </summary>
        private float Clamp(float value) => Math.Clamp(value, MinWidth, MaxWidth);

        /// <summary>
        /// Up to two decimals without trailing zeros, e.g. 250.456 becomes "250.46" and 300 becomes
        /// "300".
        /// </summary>
        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
