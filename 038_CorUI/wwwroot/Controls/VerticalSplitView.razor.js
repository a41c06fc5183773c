// Dragging the bottom pane's header resizes it; dragging it nearly shut closes it. Ends with OnDragEndAsync.
const states = new WeakMap();
const MIN_OPEN = 40;

export function registerDrag(dotnet, root) {
    const handle = root?.querySelector('.vertical-split__drag');
    const bottom = root?.querySelector('.vertical-split__bottom');
    if (!handle || !bottom) return;
    let drag = null;
    const down = e => {
        if (e.button !== 0 || e.target.closest('button')) return;
        const height = bottom.querySelector('.vertical-split__body')?.getBoundingClientRect().height ?? 0;
        drag = { y: e.clientY, height, openAtStart: height > 0, last: height || 200 };
        handle.setPointerCapture(e.pointerId);
    };
    const move = e => {
        if (!drag) return;
        const height = Math.max(0, Math.min(root.clientHeight, drag.height + drag.y - e.clientY));
        bottom.style.setProperty('--vertical-split-body', `${height}px`);
        drag.current = height;
    };
    const up = () => {
        if (!drag) return;
        const height = drag.current ?? drag.height;
        const open = height >= MIN_OPEN;
        dotnet.invokeMethodAsync('OnDragEndAsync', open ? height : 0, open, open ? height : drag.last, drag.openAtStart);
        drag = null;
    };
    handle.addEventListener('pointerdown', down);
    handle.addEventListener('pointermove', move);
    handle.addEventListener('pointerup', up);
    states.set(root, { handle, down, move, up });
}

export function unregisterDrag(root) {
    const s = root && states.get(root);
    if (!s) return;
    s.handle.removeEventListener('pointerdown', s.down);
    s.handle.removeEventListener('pointermove', s.move);
    s.handle.removeEventListener('pointerup', s.up);
    states.delete(root);
}
