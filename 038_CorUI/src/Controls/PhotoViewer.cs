/*
 * Shows a full-screen gallery inside a Portal while open, rendering a slide per item and a
 * thumbnail strip, and hands gestures, animation and image swapping to a JavaScript module
 * imported on first open. Opening takes two steps: OnParametersSet marks the viewer shown and
 * pending, then OnPortalReady runs once the portal content has rendered, attaching the module and
 * loading the current full-size image. Navigation goes through JS: buttons and thumb taps ask the
 * module to move, and the module reports the settled index through OnIndexCommitted, which
 * re-renders, loads neighbours and raises IndexChanged. Full-size and thumbnail sources are
 * tracked per item id in two dictionaries and passed to RevokeFullAsync when replaced, evicted,
 * pruned, on close or on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CorUI.Controls
{
    /// <summary>
    /// A portal-hosted photo viewer: edge-to-edge dark backdrop, swipe/zoom gallery (JS) and a
    /// swipe-down close (JS). Content is supplied over the viewer: <see cref="TopLeftActions"/>,
    /// <see cref="TopRightActions"/>, <see cref="BottomLeftActions"/> and <see cref="BottomRightActions"/>
    /// receive the current item as context.
    /// </summary>
    public class PhotoViewer : ComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime Js { get; set; } = null!;

        /// <summary>The photos to show, in order.</summary>
        [Parameter] public IReadOnlyList<PhotoViewerItem> Items { get; set; } = Array.Empty<PhotoViewerItem>();

        /// <summary>The index being viewed; two-way bindable.</summary>
        [Parameter] public int Index { get; set; }

        /// <summary>Whether the viewer is open; two-way bindable.</summary>
        [Parameter] public bool Open { get; set; }

        /// <summary>
        /// Raised after the JS module commits a new index, not when the Index parameter changes.
        /// </summary>
        [Parameter] public EventCallback<int> IndexChanged { get; set; }
        /// <summary>
        /// Raised with false when the viewer closes by any route: parameter change, swipe-down or
        /// the close button.
        /// </summary>
        [Parameter] public EventCallback<bool> OpenChanged { get; set; }

        /// <summary>Resolves a photo's full-size source; called only for the current item and its neighbours.</summary>
        [Parameter] public Func<PhotoViewerItem, Task<string?>>? LoadFullAsync { get; set; }

        /// <summary>Releases a full-size or thumbnail source that is no longer displayed.</summary>
        [Parameter] public Func<string, Task>? RevokeFullAsync { get; set; }

        /// <summary>
        /// Each slot renders only while Current is non-null and receives the current item; the
        /// slots re-render with the new item after each committed index.
        /// </summary>
        [Parameter] public RenderFragment<PhotoViewerItem>? TopLeftActions { get; set; }
        [Parameter] public RenderFragment<PhotoViewerItem>? TopRightActions { get; set; }
        [Parameter] public RenderFragment<PhotoViewerItem>? BottomLeftActions { get; set; }
        [Parameter] public RenderFragment<PhotoViewerItem>? BottomRightActions { get; set; }

        /// <summary>
        /// Used as the aria-label texts of the icon-only close, previous and next buttons.
        /// </summary>
        [Parameter] public string CloseLabel { get; set; } = "Close";
        [Parameter] public string PrevLabel { get; set; } = "Previous";
        [Parameter] public string NextLabel { get; set; } = "Next";

        /// <summary>The item at the current index (null when out of range).</summary>
        public PhotoViewerItem? Current => _index >= 0 && _index < Items.Count ? Items[_index] : null;
        /// <summary>
        /// The committed index, which can differ from the Index parameter because Index is only
        /// read when the viewer opens.
        /// </summary>
        public int CurrentIndex => _index;

        /// <summary>
        /// Full-size source per item id, filled by EnsureFullAsync and ReplaceFullAsync; each value
        /// is held until it is passed to RevokeFullAsync or dropped.
        /// </summary>
        private readonly Dictionary<string, string> _fullUrls = new();
        // The thumbnail source set per item through RefreshThumbnailAsync; a replaced one is released.
        private readonly Dictionary<string, string> _thumbUrls = new();

        /// <summary>
        /// Full-size images are kept for the current item and one neighbour on each side; with
        /// _index 5 that is indexes 4 to 6.
        /// </summary>
        private const int FullWindow = 1;
        /// <summary>
        /// Slides within two of the current index get an img element; with _index 5 that is slides
        /// 3 to 7, so the full window always lies inside the rendered window.
        /// </summary>
        private const int RenderWindow = 2;

        private bool ShouldRenderSlide(int index) => Math.Abs(index - _index) <= RenderWindow;

        /// <summary>
        /// Captured from the viewer's root div at render; every module call passes it so the module
        /// works on this instance's DOM.
        /// </summary>
        private ElementReference _root;
        private IJSObjectReference? _module;
        /// <summary>
        /// Lets the module call OnIndexCommitted and OnDismissRequested; created once and disposed
        /// in DisposeAsync.
        /// </summary>
        private DotNetObjectReference<PhotoViewer>? _self;
        /// <summary>
        /// The viewer's own open state, which controls rendering; Open is the bound parameter that
        /// requests it.
        /// </summary>
        private bool _show;
        /// <summary>
        /// Set on open so that only the first portal render after opening runs the attach sequence.
        /// </summary>
        private bool _pendingOpen;
        private int _index;

        protected override void OnParametersSet()
        {
            // Only the closed-to-open transition reads Index; it is clamped, so an empty list
            // gives 0 and an Index of 9 with 4 items gives 3.
            if (Open && !_show)
            {
                _index = Math.Clamp(Index, 0, Math.Max(0, Items.Count - 1));
                _show = true;
                _pendingOpen = true;
            }
        }

        /// <summary>
        /// Closing is handled here rather than in OnParametersSet because it awaits JS calls and
        /// callbacks.
        /// </summary>
        protected override Task OnParametersSetAsync() => !Open && _show ? CloseAsync() : Task.CompletedTask;

        private async Task OnPortalReady()
        {
            // Later portal renders invoke this callback too; the flag limits the attach sequence
            // to once per open.
            if (!_pendingOpen) return;
            _pendingOpen = false;

            // The module is imported once and reused across later opens.
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import",
                "./_content/CorUI/Controls/PhotoViewer.razor.js");
            _self ??= DotNetObjectReference.Create(this);

            // Hands the module the .NET reference for callbacks, the root element and the starting
            // index.
            await _module.InvokeVoidAsync("attach", _self, _root, _index);

            // The open animation starts before the full-size image has been resolved, so a slow
            // load never delays opening; the full image is awaited afterwards.
            var full = EnsureFullAsync(_index);
            // A null id is passed when the index does not point at an item, as with an empty list.
            await _module.InvokeVoidAsync("openFrom", _root, Current?.Id, _index);
            await _module.InvokeVoidAsync("centerThumb", _root, _index);
            await full;
            // Neighbours load only after the current full image, so its request is not queued
            // behind theirs.
            await LoadNeighboursAsync();
        }

        /// <summary>Called from JS when a gesture or thumb tap settles on a new index.</summary>
        [JSInvokable]
        public async Task OnIndexCommitted(int index)
        {
            // Indexes outside Items, such as after the list shrank, are ignored without raising
            // IndexChanged.
            if (index < 0 || index >= Items.Count) return;
            _index = index;
            // JS callbacks arrive outside the renderer's dispatcher, so rendering goes through
            // InvokeAsync; rendering first moves the img window before full images for the new
            // neighbours are requested.
            await InvokeAsync(StateHasChanged);
            await LoadNeighboursAsync();
            // Keeps the thumb strip centered on the new current image whatever moved the index.
            if (_module is not null)
                await _module.InvokeVoidAsync("centerThumb", _root, _index);
            // The parent is notified last, after the viewer's own state and images are updated.
            await IndexChanged.InvokeAsync(_index);
        }

        /// <summary>Called from JS when a swipe-down close passes the threshold.</summary>
        [JSInvokable]
        public Task OnDismissRequested() => CloseAsync();

        private async Task SelectAsync(int index)
        {
            // Only asks the module to move; _index changes when the module calls OnIndexCommitted
            // back.
            if (_module is not null) await _module.InvokeVoidAsync("goTo", _root, index, true);
        }

        private async Task Previous()
        {
            // The button that calls this renders only when _index is above 0, and Next's only
            // below the last index.
            if (_module is not null) await _module.InvokeVoidAsync("goTo", _root, _index - 1, true);
        }

        private async Task Next()
        {
            if (_module is not null) await _module.InvokeVoidAsync("goTo", _root, _index + 1, true);
        }

        /// <summary>Replaces the current item's full image with a new source.</summary>
        public async Task RefreshCurrentAsync(string newFullUrl)
        {
            // Does nothing before the first attach or when the index points at no item.
            if (_module is null || Current is null) return;
            // The previous full source for this id is revoked first unless it equals the new one.
            await ReplaceFullAsync(Current.Id, newFullUrl);
            await _module.InvokeVoidAsync("setFull", _root, _index, newFullUrl);
        }

        /// <summary>
        /// Rotates the current item's displayed image by the given degrees, using a new full-size source.
        /// The previous full-size source is released.
        /// </summary>
        public async Task RotateCurrentAsync(string newFullUrl, int degrees)
        {
            if (_module is null || Current is null) return;
            await ReplaceFullAsync(Current.Id, newFullUrl);
            // The module applies the rotation on screen; this side only tracks and releases
            // sources.
            await _module.InvokeVoidAsync("rotateCurrent", _root, _index, newFullUrl, degrees);
        }

        /// <summary>
        /// Updates an item's displayed thumbnail (e.g. after a rotate) without a full refresh: the DOM
        /// is patched directly, so the displayed index does not move.
        /// </summary>
        public async Task RefreshThumbnailAsync(string id, string thumbnailUrl)
        {
            var index = IndexOf(id);
            if (_module is null || index < 0)
            {
                // Nothing displays the new source, so it is released right away.
                if (RevokeFullAsync is not null)
                    await RevokeFullAsync(thumbnailUrl);
                return;
            }
            // A repeated call with the same source keeps it instead of releasing the image on
            // display.
            if (_thumbUrls.TryGetValue(id, out var previous) && previous != thumbnailUrl && RevokeFullAsync is not null)
                await RevokeFullAsync(previous);
            _thumbUrls[id] = thumbnailUrl;
            await _module.InvokeVoidAsync("setThumb", _root, index, thumbnailUrl);
        }

        /// <summary>
        /// Linear search by id; returns -1 when no item matches, and the first match when ids
        /// repeat.
        /// </summary>
        private int IndexOf(string id)
        {
            for (var i = 0; i < Items.Count; i++)
                if (Items[i].Id == id) return i;
            return -1;
        }

        /// <summary>Reflects an external removal/reorder of <see cref="Items"/> without closing the viewer.</summary>
        public async Task AfterItemsChangedAsync(int index)
        {
            // For example, with five items shrunk to three and index 4 passed, the viewer moves to
            // index 2.
            _index = Math.Clamp(index, 0, Math.Max(0, Items.Count - 1));
            // Sources of removed items are released before rendering drops their slides.
            await PruneRevokedAsync();
            await InvokeAsync(StateHasChanged);
            if (_module is null) return;
            await _module.InvokeVoidAsync("refresh", _root, _index);
            await _module.InvokeVoidAsync("centerThumb", _root, _index);
            // reapply pushes cached full sources again, because a surviving item may now sit at a
            // different slide index.
            await LoadNeighboursAsync(true);
        }

        /// <summary>Releases sources held for items that left the collection.</summary>
        private async Task PruneRevokedAsync()
        {
            var live = Items.Select(item => item.Id).ToHashSet();
            // Both dictionaries are scanned together and copied with ToList, since entries are
            // removed inside the loop; an id present in both yields two entries, each revoked.
            foreach (var (id, url) in _fullUrls.Concat(_thumbUrls).Where(entry => !live.Contains(entry.Key)).ToList())
            {
                if (RevokeFullAsync is not null)
                    await RevokeFullAsync(url);
                _fullUrls.Remove(id);
                _thumbUrls.Remove(id);
            }
        }

        private async Task ReplaceFullAsync(string id, string newFullUrl)
        {
            // Without RevokeFullAsync the old source is simply overwritten.
            if (_fullUrls.TryGetValue(id, out var old) && old != newFullUrl && RevokeFullAsync is not null)
                await RevokeFullAsync(old);
            _fullUrls[id] = newFullUrl;
        }

        /// <summary>Reverses the open animation back onto the current item, then closes.</summary>
        public async Task CloseAsync()
        {
            // Closing an already closed viewer does nothing, so the parameter, swipe and button
            // paths cannot close twice.
            if (!_show) return;
            if (_module is not null)
            {
                // Null tells the module there is no item to animate back onto.
                var currentId = _index >= 0 && _index < Items.Count ? Items[_index].Id : null;
                // A disconnected circuit is ignored in each call so local cleanup and OpenChanged
                // still run.
                try
                {
                    await _module.InvokeVoidAsync("closeTo", _root, currentId);
                }
                catch (JSDisconnectedException) { }
                try
                {
                    await _module.InvokeVoidAsync("detach", _root);
                }
                catch (JSDisconnectedException) { }
            }
            // Sources are released after detach, once the module has finished with them.
            await RevokeAllAsync();
            _show = false;
            // Open is cleared locally too, so the component's state matches before the parent
            // sends new parameters.
            Open = false;
            await OpenChanged.InvokeAsync(false);
            await InvokeAsync(StateHasChanged);
        }

        private async Task LoadNeighboursAsync(bool reapply = false)
        {
            // Runs in sequence: current, next, then previous, so the visible image resolves first;
            // eviction follows and sees the new index.
            await EnsureFullAsync(_index, reapply);
            await EnsureFullAsync(_index + 1, reapply);
            await EnsureFullAsync(_index - 1, reapply);
            await EvictDistantFullsAsync();
        }

        /// <summary>
        /// Releases full-resolution images that have drifted outside the full window. The released
        /// item falls back to its thumbnail until revisited, which LoadNeighboursAsync restores.
        /// </summary>
        private async Task EvictDistantFullsAsync()
        {
            if (_module is null) return;
            var keep = new HashSet<string>();
            // Builds the ids to keep; offsets that fall before the first or after the last item
            // are skipped.
            for (var offset = -FullWindow; offset <= FullWindow; offset++)
            {
                var index = _index + offset;
                if (index >= 0 && index < Items.Count)
                    keep.Add(Items[index].Id);
            }

            // Copied with ToList because entries are removed while iterating.
            foreach (var (id, url) in _fullUrls.Where(entry => !keep.Contains(entry.Key)).ToList())
            {
                var at = IndexOf(id);
                // An id no longer in Items has no slide to reset, so its source is only revoked.
                if (at >= 0)
                    await _module.InvokeVoidAsync("releaseFull", _root, at, Items[at].ThumbnailUrl);
                if (RevokeFullAsync is not null)
                    await RevokeFullAsync(url);
                _fullUrls.Remove(id);
            }
        }

        private async Task EnsureFullAsync(int index, bool reapply = false)
        {
            // Does nothing before attach, so no image is loaded while there is no module to
            // display it.
            if (LoadFullAsync is null || _module is null || index < 0 || index >= Items.Count) return;
            var item = Items[index];
            if (_fullUrls.TryGetValue(item.Id, out var url))
            {
                // reapply runs after a list mutation shifts this index onto a new item: the item may
                // already be cached, so without re-assigning, the slide would keep its thumbnail.
                if (reapply)
                    await _module.InvokeVoidAsync("setFull", _root, index, url);
                return;
            }

            var full = await LoadFullAsync(item);
            // A null result leaves the slide on its thumbnail and caches nothing, so a later call
            // tries again.
            if (full is null) return;
            _fullUrls[item.Id] = full;
            await _module.InvokeVoidAsync("setFull", _root, index, full);
        }

        private async Task RevokeAllAsync()
        {
            if (RevokeFullAsync is not null)
            {
                // Every tracked source is released, then both maps are emptied for the next open.
                foreach (var url in _fullUrls.Values) await RevokeFullAsync(url);
                foreach (var url in _thumbUrls.Values) await RevokeFullAsync(url);
            }
            _fullUrls.Clear();
            _thumbUrls.Clear();
        }

        public async ValueTask DisposeAsync()
        {
            // Sources are released even when the module was never loaded.
            await RevokeAllAsync();
            if (_module is not null)
            {
                try
                {
                    await _module.InvokeVoidAsync("detach", _root);
                    await _module.DisposeAsync();
                }
                catch (JSDisconnectedException) { }
            }
            // Disposing the reference ends further JS callbacks into this instance.
            _self?.Dispose();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing, the Portal included, renders while closed; reopening mounts a new portal
            // whose render fires OnPortalReady.
            if (!_show) return;
            __builder.OpenComponent<Controls.Portal>(0);
            __builder.AddComponentParameter(1, "AfterContentRendered", EventCallback.Factory.Create(this, OnPortalReady));
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "photo-viewer dark");
                __builder2.AddElementReferenceCapture(6, __value => { _root = __value; });
                __builder2.AddMarkupContent(7, "<div class=\"pv-backdrop\" data-pv-backdrop></div>\r\n\r\n            ");
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "pv-stage");
                __builder2.AddAttribute(10, "data-pv-stage");
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "pv-track");
                __builder2.AddAttribute(14, "data-pv-track");
                // Every item gets a slide div carrying its index and id, so the track always spans
                // the full list.
                for (var i = 0; i < Items.Count; i++)
                {
                    var item = Items[i];
                    __builder2.OpenElement(16, "div");
                    __builder2.AddAttribute(17, "class", "pv-slide");
                    __builder2.AddAttribute(18, "data-pv-slide");
                    __builder2.AddAttribute(19, "data-index", i);
                    __builder2.AddAttribute(20, "data-id", item.Id);
                    // Only slides in the render window get an img, starting on the thumbnail;
                    // EnsureFullAsync later swaps in the full source through the module.
                    if (ShouldRenderSlide(i))
                    {
                        __builder2.OpenElement(22, "img");
                        __builder2.AddAttribute(23, "class", "pv-img");
                        __builder2.AddAttribute(24, "src", item.ThumbnailUrl);
                        __builder2.AddAttribute(25, "width", item.Width);
                        __builder2.AddAttribute(26, "height", item.Height);
                        __builder2.AddAttribute(27, "draggable", "false");
                        __builder2.AddAttribute(28, "alt");
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();

                var current = Current;

                // Top bar: the close button sits in the right-hand cluster beside the page actions,
                // with the same round nav class.
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "pv-topbar");
                __builder2.AddAttribute(32, "data-pv-chrome");
                __builder2.OpenElement(34, "div");
                __builder2.AddAttribute(35, "class", "pv-actions pv-tl");
                if (current is not null)
                    __builder2.AddContent(37, TopLeftActions?.Invoke(current));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(38, "\r\n                ");
                __builder2.OpenElement(39, "span");
                __builder2.AddAttribute(40, "class", "pv-counter");
                // Shows a one-based position, so index 0 of 3 reads 1 / 3.
                __builder2.AddContent(42, _index + 1);
                __builder2.AddContent(43, " / ");
                __builder2.AddContent(44, Items.Count);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(45, "\r\n                ");
                __builder2.OpenElement(46, "div");
                __builder2.AddAttribute(47, "class", "pv-actions pv-tr");
                if (current is not null)
                    __builder2.AddContent(49, TopRightActions?.Invoke(current));
                __builder2.OpenElement(50, "button");
                __builder2.AddAttribute(51, "type", "button");
                __builder2.AddAttribute(52, "class", "nav icon");
                __builder2.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                __builder2.AddAttribute(54, "aria-label", CloseLabel);
                __builder2.OpenComponent<LucideIcon>(56);
                __builder2.AddComponentParameter(57, "Name", "x");
                __builder2.AddComponentParameter(58, "Size", 22);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();

                // Edge navigation arrows.
                if (_index > 0)
                {
                    __builder2.OpenElement(59, "button");
                    __builder2.AddAttribute(60, "type", "button");
                    __builder2.AddAttribute(61, "class", "pv-nav pv-prev nav icon");
                    __builder2.AddAttribute(62, "data-pv-chrome");
                    __builder2.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
                    __builder2.AddAttribute(64, "aria-label", PrevLabel);
                    __builder2.OpenComponent<LucideIcon>(66);
                    __builder2.AddComponentParameter(67, "Name", "chevron-left");
                    __builder2.AddComponentParameter(68, "Size", 26);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }

                if (_index < Items.Count - 1)
                {
                    __builder2.OpenElement(69, "button");
                    __builder2.AddAttribute(70, "type", "button");
                    __builder2.AddAttribute(71, "class", "pv-nav pv-next nav icon");
                    __builder2.AddAttribute(72, "data-pv-chrome");
                    __builder2.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
                    __builder2.AddAttribute(74, "aria-label", NextLabel);
                    __builder2.OpenComponent<LucideIcon>(76);
                    __builder2.AddComponentParameter(77, "Name", "chevron-right");
                    __builder2.AddComponentParameter(78, "Size", 26);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }

                // Bottom bar: actions + thumb strip.
                __builder2.OpenElement(79, "div");
                __builder2.AddAttribute(80, "class", "pv-bottom");
                __builder2.AddAttribute(81, "data-pv-chrome");
                __builder2.OpenElement(83, "div");
                __builder2.AddAttribute(84, "class", "pv-actions pv-bl");
                if (current is not null)
                    __builder2.AddContent(86, BottomLeftActions?.Invoke(current));
                __builder2.CloseElement();

                // The strip appears only with two or more items; otherwise a Spacer takes its
                // place in the bottom bar.
                if (Items.Count > 1)
                {
                    __builder2.OpenElement(87, "div");
                    __builder2.AddAttribute(88, "class", "pv-strip");
                    __builder2.AddAttribute(89, "data-pv-strip");
                    __builder2.OpenElement(91, "div");
                    __builder2.AddAttribute(92, "class", "pv-strip-inner");
                    for (var i = 0; i < Items.Count; i++)
                    {
                        // A per-iteration copy, since the lambda would otherwise see the loop
                        // variable's final value.
                        var index = i;
                        __builder2.OpenElement(94, "button");
                        __builder2.AddAttribute(95, "type", "button");
                        // Marks the committed index's thumb as active; each committed index
                        // re-renders the class.
                        __builder2.AddAttribute(96, "class", "pv-thumb " + (index == _index ? "active" : ""));
                        __builder2.AddAttribute(97, "data-strip-index", index);
                        __builder2.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(index)));
                        __builder2.OpenElement(100, "img");
                        __builder2.AddAttribute(101, "src", Items[index].ThumbnailUrl);
                        __builder2.AddAttribute(102, "draggable", "false");
                        __builder2.AddAttribute(103, "loading", "lazy");
                        __builder2.AddAttribute(104, "alt");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenComponent<Spacer>(106);
                    __builder2.CloseComponent();
                }

                __builder2.OpenElement(107, "div");
                __builder2.AddAttribute(108, "class", "pv-actions pv-br");
                if (current is not null)
                    __builder2.AddContent(110, BottomRightActions?.Invoke(current));
                __builder2.CloseElement();
                __builder2.CloseElement();

                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }
}
