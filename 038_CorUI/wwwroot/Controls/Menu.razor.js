// Measures and places Menu, and closes it on an outside click or a scroll.
let outside = null, scroll = null;

export function getBoundingClientRect(el) {
    const r = el.getBoundingClientRect();
    return { top: r.top, left: r.left, width: r.width, height: r.height };
}
export function getWindowWidth() { return window.innerWidth; }
export function getWindowHeight() { return window.innerHeight; }
export function getElementSize(el) { return { width: el?.offsetWidth ?? 0, height: el?.offsetHeight ?? 0 }; }
export function getSafeInsets() { return { top: 0, bottom: 0, left: 0, right: 0 }; }
export function getWindowButtonBand() {
    const band = document.querySelector('.windows-caption-buttons');
    if (!band) return { left: 0, right: 0, height: 0 };
    const r = band.getBoundingClientRect();
    return { left: r.left, right: r.right, height: r.height };
}

export function animateOpen(menu) { menu?.classList.add('open'); }
export function morphOpen(menu) { menu?.classList.add('open'); }
export function animateCloseScale(menu) { menu?.classList.remove('open'); }
export function morphClose(menu) { menu?.classList.remove('open'); }

export function registerClickOutside(closeOnInsideClick, menu, trigger, dotnet) {
    unregisterGlobalListeners();
    outside = e => {
        // The trigger toggles itself; a KeepOpen menu's backdrop takes presses without closing it.
        if (trigger?.contains?.(e.target) || e.target.closest?.('.menu-backdrop')) return;
        const inside = menu?.contains(e.target);
        // A press outside closes; a click inside closes only menus that close on click.
        if (e.type === 'mousedown' ? !inside : inside && closeOnInsideClick) dotnet.invokeMethodAsync('OnClickOutside');
    };
    // Registered after the opening click has finished, so that click does not close the menu.
    setTimeout(() => {
        document.addEventListener('mousedown', outside, true);
        document.addEventListener('click', outside, true);
    });
}

export function registerScrollClose(menu, dotnet) {
    scroll = e => { if (!menu?.contains(e.target)) dotnet.invokeMethodAsync('OnClickOutside'); };
    document.addEventListener('scroll', scroll, true);
}

export function unregisterGlobalListeners() {
    if (outside) {
        document.removeEventListener('mousedown', outside, true);
        document.removeEventListener('click', outside, true);
    }
    if (scroll) document.removeEventListener('scroll', scroll, true);
    outside = scroll = null;
}
