/*
 * Renders a menu trigger and, while the menu is open, a Portal that holds the menu itself, with
 * placement and animation done through a JavaScript module that is imported after the first
 * render. The trigger is a button for ordinary menus, or a div that reacts to right-click and
 * long-press for context menus. Opening sets _renderMenu and renders once so the menu element
 * exists. It then measures that element through the module, computes a position that fits the
 * viewport, renders again with those coordinates and starts an open animation. Last it registers
 * click-outside and scroll listeners, which call back into OnClickOutside. The static
 * _currentOpenMenu makes opening one menu start closing another, and _animationVersion lets only
 * the newest open or close operation change state after an animation await.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CorUI.Controls
{
    public class Menu : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Added without a value to every element this component renders, including the menu inside
        /// the Portal, so the component's scoped CSS rules match them.
        /// </summary>
        private const string ScopeAttribute = "b-rhyugtduhc";

        /// <summary>
        /// Shared by every Menu instance. It holds the menu that opened last and is cleared when
        /// that menu finishes closing or is disposed.
        /// </summary>
        private static Menu? _currentOpenMenu;
        private ElementReference _triggerRef;
        private ElementReference _menuRef;
        private ElementReference _contentRef;
        private DotNetObjectReference<Menu>? _dotNetRef;
        private IJSObjectReference? _jsModule;
        /// <summary>
        /// Set from the start of an open until a close animation finishes; the Portal and menu
        /// markup exist only while it is true.
        /// </summary>
        private bool _renderMenu;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // Standalone menus render no trigger at all; they are opened only through Open or
            // OpenAt.
            if (!Standalone)
            {
                if (!IsContextMenu)
                {
                    builder.OpenElement(0, "button");
                    // OpenMenu toggles, so a second click on the same trigger closes the menu.
                    builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OpenMenu)));
                    // With IconButton true, TriggerHidden false and ButtonClass "x", this yields
                    // "trigger icon  x".
                    builder.AddAttribute(2, "class", "trigger " + (IconButton ? "icon" : "") + " " + (TriggerHidden ? "hidden-trigger" : "") + " " + ButtonClass);
                    // A null value makes Blazor omit the attribute, so an empty label produces no
                    // title or aria-label.
                    builder.AddAttribute(3, "title", string.IsNullOrEmpty(ButtonLabel) ? null : ButtonLabel);
                    builder.AddAttribute(4, "aria-label", string.IsNullOrEmpty(ButtonLabel) ? null : ButtonLabel);
                    builder.AddAttribute(5, ScopeAttribute);
                    builder.AddElementReferenceCapture(6, value => _triggerRef = value);
                    builder.AddContent(7, MenuButton);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "menu-trigger");
                    // Suppresses the browser's own context menu so only this menu appears on
                    // right-click.
                    builder.AddEventPreventDefaultAttribute(10, "oncontextmenu", true);
                    builder.AddAttribute(11, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(OpenContextMenu)));
                    // Start, move and end together detect a long press for touch devices that have
                    // no right-click.
                    builder.AddAttribute(12, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(OnTouchStart)));
                    builder.AddAttribute(13, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, new Func<TouchEventArgs, Task>(OnTouchEnd)));
                    builder.AddAttribute(14, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(OnTouchMove)));
                    builder.AddAttribute(15, ScopeAttribute);
                    builder.AddElementReferenceCapture(16, value => _triggerRef = value);
                    builder.AddContent(17, ContextTrigger);
                    builder.CloseElement();
                }
            }
            if (_renderMenu)
            {
                builder.OpenComponent<Portal>(18);
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
                {
                    // The backdrop is rendered only for KeepOpen menus and swallows right-clicks
                    // behind the menu.
                    if (KeepOpen)
                    {
                        content.OpenElement(20, "div");
                        content.AddAttribute(21, "class", "menu-backdrop");
                        content.AddEventPreventDefaultAttribute(22, "oncontextmenu", true);
                        content.AddAttribute(23, ScopeAttribute);
                        content.CloseElement();
                    }
                    content.OpenElement(24, "div");
                    // _transformOriginClasses is set by PositionMenu, for example "right up".
                    content.AddAttribute(25, "class", "menu " + _transformOriginClasses + " " + (DarkMode ? "dark" : ""));
                    // Before the first PositionMenu these are -9999px, so the menu renders
                    // off-screen and can be measured without being seen.
                    content.AddAttribute(26, "style", "left:" + _menuLeftPx + "; top:" + _menuTopPx + ";");
                    content.AddAttribute(27, ScopeAttribute);
                    content.AddElementReferenceCapture(28, value => _menuRef = value);
                    content.OpenElement(29, "div");
                    content.AddAttribute(30, "class", "menu-content " + ContentClass);
                    content.AddAttribute(31, ScopeAttribute);
                    content.AddElementReferenceCapture(32, value => _contentRef = value);
                    content.AddContent(33, MenuContent);
                    content.CloseElement();
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
        }

        [Inject] private IJSRuntime Js { get; set; } = default!;

        [Parameter] public string ButtonLabel { get; set; } = "";
        [Parameter] public string ButtonClass { get; set; } = "";
        [Parameter] public string ContentClass { get; set; } = "";
        [Parameter] public RenderFragment? MenuButton { get; set; }
        [Parameter] public RenderFragment? MenuContent { get; set; }
        [Parameter] public bool IconButton { get; set; }
        [Parameter] public bool IsContextMenu { get; set; }
        [Parameter] public bool DarkMode { get; set; }
        [Parameter] public bool KeepOpen { get; set; }
        /// <summary>
        /// Set while the menu is positioned and open, and cleared when it closes; while set it adds
        /// the hidden-trigger class.
        /// </summary>
        private bool TriggerHidden { get; set; } = false;
        [Parameter] public RenderFragment? ContextTrigger { get; set; }
        [Parameter] public bool CloseOnClick { get; set; } = true;
        [Parameter] public bool Standalone { get; set; } = false;
        [Parameter] public EventCallback Opened { get; set; }
        [Parameter] public EventCallback Closed { get; set; }
        public Task OpenAt(double clientX, double clientY) => OpenMenuAtPosition(clientX, clientY);
        public Task Open() => OpenMenu();
        public Task Close() => CloseMenu();
        /// <summary>
        /// False during a close animation even though the markup is still rendered.
        /// </summary>
        public bool IsOpen => _renderMenu && !_isClosing;

        // =======================
        // Lifecycle
        // =======================

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Imported once; every later JS call in this component goes through this module.
            if (firstRender)
                _jsModule = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/Menu.razor.js");
        }

        private Task OpenContextMenu(MouseEventArgs e) => OpenMenuAtPosition(e.ClientX, e.ClientY);

        // =======================
        // Open Menu
        // =======================
        private class DomRect
        {
            public double Top { get; set; }
            public double Left { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }
        private class Size
        {
            public int Width { get; set; }
            public int Height { get; set; }
        }
        private class SafeInsets
        {
            public double Top { get; set; }
            public double Bottom { get; set; }
            public double Left { get; set; }
            public double Right { get; set; }
        }
        /// <summary>
        /// Height is the depth of a reserved band at the top of the window; Left and Right are the
        /// widths it reserves at each side edge.
        /// </summary>
        private class WindowButtonBand
        {
            public double Left { get; set; }
            public double Right { get; set; }
            public double Height { get; set; }
        }

        private string _menuLeftPx = "-9999px";
        private string _menuTopPx = "-9999px";
        private string _transformOriginClasses = "";

        private async Task OpenMenu()
        {
            // An already open menu that is not closing is closed instead, which makes the trigger
            // a toggle.
            if (_renderMenu && !_isClosing)
            {
                await CloseMenu();
                return;
            }

            // Starts closing any other open menu before this one claims _currentOpenMenu.
            BeginClosingCurrentMenu();

            _currentOpenMenu = this;
            _isClosing = false;

            // Bumping the version makes a close of this menu that is still animating see a
            // mismatch and leave the state alone.
            _animationVersion++;

            // The menu must render before it is measured, because _menuRef and _contentRef are
            // only captured once the markup exists; Task.Yield gives the renderer a turn.
            if (!_renderMenu)
            {
                _renderMenu = true;
                await InvokeAsync(StateHasChanged);
                await Task.Yield();
            }
            // Get trigger position via JS
            var triggerRect = await _jsModule!.InvokeAsync<DomRect>(
                "getBoundingClientRect",
                _triggerRef
            );
            // Passing _triggerRef selects the trigger branch of PositionMenu and the morph
            // animations.
            await PositionMenu(triggerRect.Left, triggerRect.Top, triggerRect.Width, triggerRect.Height, _triggerRef);

            await Opened.InvokeAsync();
        }
        /// <summary>
        /// Unlike OpenMenu this never toggles: calling it while open places the menu at the new
        /// point.
        /// </summary>
        private async Task OpenMenuAtPosition(double x, double y)
        {
            BeginClosingCurrentMenu();
            _currentOpenMenu = this;
            _isClosing = false;
            _animationVersion++;

            if (!_renderMenu)
            {
                _renderMenu = true;
                await InvokeAsync(StateHasChanged);
                await Task.Yield();
            }

            await PositionMenu(x, y);
            await Opened.InvokeAsync();
        }

        private void BeginClosingCurrentMenu()
        {
            // The other menu's close is not awaited, so this open continues while that one
            // animates out.
            if (_currentOpenMenu != null && _currentOpenMenu != this)
                _currentOpenMenu.CloseMenu();
        }
        private bool _openLeft;
        private bool _openUp;
        private bool _openedFromTrigger;

        /// <summary>
        /// The invariant culture keeps a '.' decimal separator in any locale; 12.5 gives "12.5px"
        /// and 100 gives "100px".
        /// </summary>
        private static string ToPx(double value) =>
            value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "px";

        /// <summary>
        /// Moves a menu that sits in the top band over a reserved side region. It first tries just
        /// below the band, then beside the region at the same top. For example, with band Height 32
        /// and Right 140 in a 1000-wide window, a menu at left 900 and width 80 overlaps, since 980
        /// &gt; 860. It moves to top 40 if it still fits above the bottom padding and inset.
        /// </summary>
        private static (double left, double top) AvoidWindowButtons(
            double menuLeft,
            double menuTop,
            double menuWidth,
            double menuHeight,
            WindowButtonBand band,
            int windowWidth,
            int windowHeight,
            int padding,
            SafeInsets safe)
        {
            // Nothing to avoid when there is no band, or when the menu starts at or below it.
            if (band.Height <= 0 || menuTop >= band.Height)
                return (menuLeft, menuTop);

            // A zero width on a side means that side reserves nothing and cannot overlap.
            bool overlapsLeft = band.Left > 0 && menuLeft < band.Left;
            bool overlapsRight = band.Right > 0 && menuLeft + menuWidth > windowWidth - band.Right;
            if (!overlapsLeft && !overlapsRight)
                return (menuLeft, menuTop);

            double belowTop = band.Height + padding;
            if (belowTop + menuHeight <= windowHeight - padding - safe.Bottom)
                return (menuLeft, belowTop);

            // The side fallback keeps menuTop and places the menu just right of the left region or
            // just left of the right region, then clamps it.
            double sideLeft = overlapsLeft
                ? band.Left + padding
                : windowWidth - band.Right - padding - menuWidth;
            return (ClampToViewport(sideLeft, menuWidth, windowWidth, padding, safe.Left, safe.Right), menuTop);
        }

        /// <summary>
        /// Keeps a start coordinate between padding plus the start inset and the last position
        /// where the menu still fits. With value -5, size 100, viewport 400 and padding 8 the range
        /// is 8 to 292, giving 8. A menu larger than the viewport gets max equal to min and is
        /// pinned to the start.
        /// </summary>
        private static double ClampToViewport(
            double value,
            double menuSize,
            int viewportSize,
            int padding,
            double insetStart = 0,
            double insetEnd = 0)
        {
            double min = padding + insetStart;
            double max = Math.Max(min, viewportSize - menuSize - padding - insetEnd);
            return Math.Min(Math.Max(value, min), max);
        }

        /// <summary>
        /// Centers the menu on the anchor along one axis. If that would pass the start bound it
        /// aligns with the anchor's start; if it would pass the end bound it aligns its end with
        /// the anchor's end and reports opensBackward. With anchor 960 and size 30, menu 200,
        /// viewport 1000 and padding 8, the center 875 exceeds 792, so the result is 790 and true.
        /// </summary>
        private static (double start, bool opensBackward) CenterOrAnchorToEdge(
            double anchorStart,
            double anchorSize,
            double menuSize,
            int viewportSize,
            int padding,
            double insetStart = 0,
            double insetEnd = 0)
        {
            double min = padding + insetStart;
            double max = Math.Max(min, viewportSize - menuSize - padding - insetEnd);
            double centered = anchorStart + anchorSize / 2.0 - menuSize / 2.0;
            if (centered < min)
                return (ClampToViewport(anchorStart, menuSize, viewportSize, padding, insetStart, insetEnd), false);
            if (centered > max)
                return (ClampToViewport(anchorStart + anchorSize - menuSize, menuSize, viewportSize, padding, insetStart, insetEnd), true);
            return (centered, false);
        }

        private async Task PositionMenu(
            double x,
            double y,
            double triggerWidth = 0,
            double triggerHeight = 0,
            ElementReference? triggerReference = null)
        {
            try
            {
                // The trigger is hidden before any measuring, so it stays hidden even if a later
                // step throws.
                TriggerHidden = true;
                int windowWidth = await _jsModule!.InvokeAsync<int>("getWindowWidth");
                int windowHeight = await _jsModule!.InvokeAsync<int>("getWindowHeight");
                // Measured from the rendered menu element, which on first open is still at
                // -9999px.
                var size = await _jsModule!.InvokeAsync<Size>("getElementSize", _menuRef);
                var safe = await _jsModule!.InvokeAsync<SafeInsets>("getSafeInsets");
                var windowButtons = await _jsModule!.InvokeAsync<WindowButtonBand>("getWindowButtonBand");

                int menuWidth = size.Width;
                int menuHeight = size.Height;
                // Minimum gap in pixels kept between the menu and each viewport edge.
                const int padding = 8;
                bool hasTrigger = triggerReference.HasValue;
                bool openLeft;
                bool openUp;
                double menuLeft;
                double menuTop;

                if (hasTrigger)
                {
                    (menuLeft, openLeft) = CenterOrAnchorToEdge(x, triggerWidth, menuWidth, windowWidth, padding, safe.Left, safe.Right);
                    (menuTop, openUp) = CenterOrAnchorToEdge(y, triggerHeight, menuHeight, windowHeight, padding, safe.Top, safe.Bottom);
                }
                else
                {
                    // Only OpenMenuAtPosition reaches this branch, so triggerWidth and
                    // triggerHeight are 0 here. With window width 1000, x 950 and menuWidth 200,
                    // only 50 < 208 px remain, so it opens left at 750.
                    openLeft = windowWidth - x < menuWidth + padding;
                    openUp = windowHeight - y < menuHeight + padding;
                    menuLeft = ClampToViewport(openLeft ? x - menuWidth + triggerWidth : x, menuWidth, windowWidth, padding, safe.Left, safe.Right);
                    menuTop = ClampToViewport(openUp ? y - menuHeight + triggerHeight : y, menuHeight, windowHeight, padding, safe.Top, safe.Bottom);
                }

                (menuLeft, menuTop) = AvoidWindowButtons(menuLeft, menuTop, menuWidth, menuHeight, windowButtons, windowWidth, windowHeight, padding, safe);

                _menuLeftPx = ToPx(menuLeft);
                _menuTopPx = ToPx(menuTop);
                // These classes set the animation origin: a menu opening left grows from its right
                // side.
                _transformOriginClasses = (openLeft ? "right" : "left") + " " + (openUp ? "up" : "down");
                _openLeft = openLeft;
                _openUp = openUp;
                // Remembered so CloseMenu can choose morphClose or animateCloseScale to match how
                // the menu opened.
                _openedFromTrigger = hasTrigger;

                // Renders the new coordinates before the open animation starts on the element.
                await InvokeAsync(StateHasChanged);
                await Task.Yield();
                // Created once and reused for every listener registration; DisposeAsync releases
                // it.
                _dotNetRef ??= DotNetObjectReference.Create(this);

                if (triggerReference.HasValue)
                    await _jsModule!.InvokeVoidAsync("morphOpen", _menuRef, triggerReference, _contentRef, openLeft, openUp);
                else
                    await _jsModule!.InvokeVoidAsync("animateOpen", _menuRef);

                // A Standalone menu has no trigger element, so the menu itself is passed instead.
                var targetForClickOutside = Standalone ? _menuRef : _triggerRef;
                // The flag passed first is false whenever KeepOpen is set.
                await _jsModule!.InvokeVoidAsync("registerClickOutside", CloseOnClick && !KeepOpen, _menuRef, targetForClickOutside, _dotNetRef);

                if (!KeepOpen)
                    await _jsModule!.InvokeVoidAsync("registerScrollClose", _menuRef, _dotNetRef);

            }
            catch (Exception e)
            {
                // A failed JS call is logged and swallowed; the menu stays rendered at whatever
                // position was last set.
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// Called from JavaScript through _dotNetRef by the click-outside and scroll listeners.
        /// </summary>
        [JSInvokable]
        public async Task OnClickOutside()
        {
            await CloseMenu();
        }
        // =======================
        // Close Menu
        // =======================
        private int _animationVersion = 0;
        private bool _isClosing = false;

        private async Task CloseMenu()
        {
            // Zero means the close never got as far as claiming a version; the catch block relies
            // on that.
            int closeVersion = 0;
            try
            {
                // Closing a menu that is not rendered, or that is already closing, does nothing,
                // so duplicate close requests are harmless.
                if (!_renderMenu || _isClosing)
                    return;

                _isClosing = true;
                closeVersion = ++_animationVersion;

                if (_jsModule != null)
                {
                    if (_openedFromTrigger)
                        await _jsModule!.InvokeVoidAsync("morphClose", _menuRef, _triggerRef, _contentRef, _openLeft, _openUp);
                    else
                        await _jsModule!.InvokeVoidAsync("animateCloseScale", _menuRef);
                }

                // A reopen or overlapping close started while the animation was
                // running. That newer operation owns the component state now.
                if (closeVersion != _animationVersion || !_isClosing)
                    return;

                // The markup is removed only after the close animation has completed.
                _renderMenu = false;
                _isClosing = false;
                TriggerHidden = false;
                if (_currentOpenMenu == this)
                    _currentOpenMenu = null;

                await InvokeAsync(StateHasChanged);
                await Closed.InvokeAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);

                // After a failure, state is reset only if this close is still the newest
                // operation, so a reopen that began meanwhile is not undone.
                if (closeVersion != 0 && closeVersion == _animationVersion)
                {
                    _renderMenu = false;
                    _isClosing = false;
                    TriggerHidden = false;
                    if (_currentOpenMenu == this)
                        _currentOpenMenu = null;

                    await InvokeAsync(StateHasChanged);
                    await Closed.InvokeAsync();
                }
            }
        }
        /// <summary>
        /// Removes the module's listeners and releases it. A disconnected JS runtime is ignored,
        /// but any other exception is not caught.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("unregisterGlobalListeners");
                    await _jsModule.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                    // ignore
                }
            }

            _dotNetRef?.Dispose();

            // Clears the shared slot so it does not keep pointing at a disposed menu.
            if (_currentOpenMenu == this)
                _currentOpenMenu = null;
        }
        /// <summary>
        /// Long-press state: null means no press is being tracked, either because none started or
        /// because it was cancelled by movement.
        /// </summary>
        private DateTime? _touchStartTime = null;
        private double _touchStartX;
        private double _touchStartY;
        private const int LongPressThresholdMs = 500;
        private bool _touchMoved = false;
        private const int TouchMoveThreshold = 10; // pixels

        private void OnTouchStart(TouchEventArgs e)
        {
            _touchStartTime = DateTime.Now;

            // Only the first touch point is used for both tracking and the menu position.
            _touchStartX = e.Touches[0].ClientX;
            _touchStartY = e.Touches[0].ClientY;
            _touchMoved = false;
        }
        private void OnTouchMove(TouchEventArgs e)
        {
            if (_touchStartTime == null)
                return;

            var dx = Math.Abs(e.Touches[0].ClientX - _touchStartX);
            var dy = Math.Abs(e.Touches[0].ClientY - _touchStartY);

            // Moving 12 px on either axis exceeds the 10 px threshold and cancels the long press.
            if (dx > TouchMoveThreshold || dy > TouchMoveThreshold)
            {
                _touchMoved = true;
                _touchStartTime = null; // cancel long press
            }
        }
        private async Task OnTouchEnd(TouchEventArgs e)
        {
            if (_touchStartTime == null || _touchMoved)
                return;

            var elapsed = (DateTime.Now - _touchStartTime.Value).TotalMilliseconds;

            // A touch held 600 ms without moving opens the menu at the point where the touch
            // began; a shorter touch does nothing.
            if (elapsed >= LongPressThresholdMs)
            {
                await OpenMenuAtPosition(_touchStartX, _touchStartY);
            }

            _touchStartTime = null;
        }
    }


}
