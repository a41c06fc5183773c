// Sidebar resizers (OnDragEnd; a pane dragged nearly shut collapses) and drawer swipes from the
// window edges (OpenDrawerFromGesture / CloseDrawersFromGesture).
const drags = new WeakMap();
const gestures = new WeakMap();
const COLLAPSE_BELOW = 80;

export function registerDrag(dotnet, root) {
    if (!root) return;
    const cleanups = [];
    for (const name of ['primary', 'secondary']) {
        const resizer = root.querySelector(`.sidebar-resizer-${name}`);
        const pane = root.querySelector(`.sidebar-${name}`);
        if (!resizer || !pane) continue;
        let drag = null;
        const down = e => {
            if (e.button !== 0) return;
            const width = pane.getBoundingClientRect().width;
            drag = { x: e.clientX, width, collapsedAtStart: pane.classList.contains('collapsed'), last: width || 240 };
            resizer.setPointerCapture(e.pointerId);
        };
        const move = e => {
            if (!drag) return;
            const delta = name === 'primary' ? e.clientX - drag.x : drag.x - e.clientX;
            drag.current = Math.max(0, drag.width + delta);
            pane.style.setProperty('--sidebar-width', `${drag.current}px`);
        };
        const up = () => {
            if (!drag) return;
            const width = drag.current ?? drag.width;
            const collapsed = width < COLLAPSE_BELOW;
            dotnet.invokeMethodAsync('OnDragEnd', name, collapsed ? 0 : width, collapsed, collapsed ? drag.last : width, drag.collapsedAtStart);
            drag = null;
        };
        resizer.addEventListener('pointerdown', down);
        resizer.addEventListener('pointermove', move);
        resizer.addEventListener('pointerup', up);
        cleanups.push(() => {
            resizer.removeEventListener('pointerdown', down);
            resizer.removeEventListener('pointermove', move);
            resizer.removeEventListener('pointerup', up);
        });
    }
    drags.set(root, cleanups);
}

export function unregisterDrag(root) {
    (drags.get(root) ?? []).forEach(cleanup => cleanup());
    drags.delete(root);
}

export function registerDrawerGestures(dotnet, root) {
    if (!root) return;
    let start = null;
    const down = e => { start = { x: e.clientX, y: e.clientY }; };
    const up = e => {
        if (!start) return;
        const dx = e.clientX - start.x, fromLeft = start.x < 24, fromRight = start.x > window.innerWidth - 24;
        start = null;
        if (Math.abs(dx) < 60) return;
        if (dx > 0 && fromLeft) dotnet.invokeMethodAsync('OpenDrawerFromGesture', 'primary');
        else if (dx < 0 && fromRight) dotnet.invokeMethodAsync('OpenDrawerFromGesture', 'secondary');
        else if (root.querySelector('.drawer-open')) dotnet.invokeMethodAsync('CloseDrawersFromGesture');
    };
    root.addEventListener('pointerdown', down);
    root.addEventListener('pointerup', up);
    gestures.set(root, { down, up });
}

export function unregisterDrawerGestures(root) {
    const s = root && gestures.get(root);
    if (!s) return;
    root.removeEventListener('pointerdown', s.down);
    root.removeEventListener('pointerup', s.up);
    gestures.delete(root);
}
