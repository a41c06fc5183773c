/*
 * Renders its child content in a div and, after the first render, moves that div into a shared
 * fixed-position root attached to the document body, so it is no longer clipped by its place in
 * the page. The inline script defines window.portalHelpers, which the JS calls use by name. After
 * the move, it waits for one painted frame and then raises AfterContentRendered. On disposal, it
 * detaches the node again if it was moved, and removes the shared root once it is empty. _moved
 * links these two steps so detaching only happens after a move was started.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Rendering;

namespace CorUI.Controls;

public class Portal : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// ensureInit creates the root only when no element with that id exists, so every portal on the
    /// page shares one root. The root has zero height and pointer-events none, so it covers nothing
    /// by itself. appendToRoot records the node's original parent and next sibling before moving
    /// it, which detachContent needs to put it back.
    /// </summary>
    private const string PortalScript = """
<script>
    (() => {
        const PORTAL_ROOT_ID = 'portal-root';

        const portalHelpers = {
            ensureInit: function () {
                let root = document.getElementById(PORTAL_ROOT_ID);
                if (!root) {
                    root = document.createElement('div');
                    root.id = PORTAL_ROOT_ID;
                    root.style.position = 'fixed';
                    root.style.left = '0';
                    root.style.top = '0';
                    root.style.width = '100%';
                    root.style.height = '0';
                    root.style.zIndex = '9999';
                    root.style.pointerEvents = 'none';
                    document.body.appendChild(root);
                }
                this.portalRoot = root;
            },

            appendToRoot: function (el) {
                this.ensureInit();
                if (el && el.parentNode !== this.portalRoot) {
                    // Remember the in-tree slot so detachContent can put the node back.
                    el.__portalOrigin = { parent: el.parentNode, next: el.nextSibling };
                    this.portalRoot.appendChild(el);
                }
            },

            afterNextFrame: function () {
                return new Promise(resolve => {
                    let settled = false;
                    const finish = () => {
                        if (settled) return;
                        settled = true;
                        resolve();
                    };

                    requestAnimationFrame(finish);
                    // A window that is not compositing — minimised, backgrounded, a
                    // hidden tab — never paints, so requestAnimationFrame may never
                    // fire. Without this fallback the portal never reports itself
                    // ready and whatever waits on it (dialog presentation, and with it
                    // Escape, the focus trap and the keyboard inset) is simply never
                    // set up: the dialog appears and does nothing.
                    setTimeout(finish, 100);
                });
            },

            detachContent: function (el) {
                // Blazor still tracks the re-parented node in its logical tree, so it must
                // stay attached until Blazor itself removes it. Disposal order is not
                // deterministic:
                //  - If Blazor's removal batch ran first, parentNode is already null and
                //    there is nothing to do.
                //  - If this runs first (e.g. the culture re-key tears the whole window
                //    subtree down while renders are still in flight), the node is moved
                //    BACK to its original slot so the upcoming batch finds a parent to
                //    remove it from. Deleting it here (the previous, rAF-deferred
                //    behavior) raced that batch and crashed the renderer with "Cannot
                //    read properties of null (reading 'removeChild')", taking the whole
                //    window down.
                //  - On navigation the origin subtree is already disconnected; the node
                //    is an orphan in the shared root and is removed directly.
                if (el && el.parentNode) {
                    const origin = el.__portalOrigin;
                    if (origin && origin.parent && origin.parent.isConnected) {
                        const anchor = origin.next && origin.next.parentNode === origin.parent ? origin.next : null;
                        origin.parent.insertBefore(el, anchor);
                    } else {
                        el.remove();
                    }
                }
                const root = document.getElementById(PORTAL_ROOT_ID);
                if (root && root.childElementCount === 0) {
                    root.remove();
                }
                this.portalRoot = null;
            }
        };

        window.portalHelpers = portalHelpers;
        window.portalHelpers.focus = function (el) {
            try { el?.focus(); } catch {}
        };
    })();
</script>
""";

    [Inject] private IJSRuntime Js { get; set; } = null!;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Raised once per component, after the node is in the root and a frame has passed or the 100
    /// ms fallback has fired.
    /// </summary>
    [Parameter] public EventCallback AfterContentRendered { get; set; }

    private bool _moved;
    /// <summary>
    /// Holds a usable reference only after the first render has attached the div, which is why the
    /// move happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _contentRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "portal-content");
        builder.AddElementReferenceCapture(2, value => _contentRef = value);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
        // The script is emitted as a sibling after the content div, so it stays in place when the
        // div is moved.
        builder.AddMarkupContent(4, PortalScript);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The move runs only once; later renders update the already-moved div in place, because
        // Blazor still tracks it.
        if(!firstRender || _moved)
            return;

        // Set before the awaits, so DisposeAsync still detaches the node if disposal happens while
        // the JS calls are pending.
        _moved = true;

        await Js.InvokeVoidAsync("portalHelpers.appendToRoot", _contentRef);
        // The promise resolves on the first animation frame or after 100 ms, whichever comes
        // first, so the wait ends even in a window that is not painting.
        await Js.InvokeVoidAsync("portalHelpers.afterNextFrame");
        await AfterContentRendered.InvokeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Skipped when the node was never moved, leaving removal entirely to Blazor.
        if(_moved)
        {
            try
            {
                // JSDisconnectedException means the JS side is already gone, so there is no DOM
                // left to restore and the error is ignored.
                await Js.InvokeVoidAsync("portalHelpers.detachContent", _contentRef);
            }
            catch(JSDisconnectedException)
            {
            }
        }
    }
}
