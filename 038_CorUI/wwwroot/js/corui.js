// Page-wide helpers that CorUI components call by global name (load once from the host page).
(() => {
    window.CorUI = window.CorUI || {};
    window.CorUI.setDocumentLanguage = lang => { document.documentElement.lang = lang; };

    // The same helpers Portal.razor.cs carries inline (markup scripts do not run, so they load here).
    const PORTAL_ROOT_ID = 'portal-root';
    window.portalHelpers = {
        ensureInit() {
            let root = document.getElementById(PORTAL_ROOT_ID);
            if (!root) {
                root = document.createElement('div');
                root.id = PORTAL_ROOT_ID;
                root.style.cssText = 'position:fixed;left:0;top:0;width:100%;height:0;z-index:9999;pointer-events:none';
                document.body.appendChild(root);
            }
            this.portalRoot = root;
        },
        appendToRoot(el) {
            this.ensureInit();
            if (el && el.parentNode !== this.portalRoot) {
                el.__portalOrigin = { parent: el.parentNode, next: el.nextSibling };
                this.portalRoot.appendChild(el);
            }
        },
        afterNextFrame() {
            return new Promise(resolve => {
                requestAnimationFrame(() => resolve());
                setTimeout(resolve, 100);
            });
        },
        detachContent(el) {
            // Blazor still tracks the moved node: put it back so Blazor can remove it itself.
            if (el && el.parentNode) {
                const origin = el.__portalOrigin;
                if (origin && origin.parent && origin.parent.isConnected) {
                    const anchor = origin.next && origin.next.parentNode === origin.parent ? origin.next : null;
                    origin.parent.insertBefore(el, anchor);
                } else {
                    el.remove();
                }
            }
        },
        focus(el) { try { el?.focus(); } catch { } }
    };
})();
