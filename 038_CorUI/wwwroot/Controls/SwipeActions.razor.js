const states = new WeakMap();
// Horizontal swipe slides the row's content to reveal the actions behind it.
export function register(root) {
    if (!root) return;
    const content = root.firstElementChild;
    let startX = null, offset = 0;
    const down = e => { startX = e.clientX - offset; };
    const move = e => {
        if (startX === null) return;
        offset = Math.min(0, e.clientX - startX);
        if (content) content.style.transform = `translateX(${offset}px)`;
    };
    const up = () => {
        if (startX === null) return;
        startX = null;
        const actions = root.querySelector('.cor-swipe-actions');
        offset = offset < -40 && actions ? -actions.offsetWidth : 0;
        if (content) content.style.transform = offset ? `translateX(${offset}px)` : '';
    };
    root.addEventListener('pointerdown', down);
    window.addEventListener('pointermove', move);
    window.addEventListener('pointerup', up);
    states.set(root, { down, move, up });
}
export function unregister(root) {
    const s = root && states.get(root);
    if (!s) return;
    root.removeEventListener('pointerdown', s.down);
    window.removeEventListener('pointermove', s.move);
    window.removeEventListener('pointerup', s.up);
    states.delete(root);
}
