// Pages the slides of PhotoViewer (one visible at a time), swaps full-size images in and reports
// swipes (OnIndexCommitted) and a swipe down or Escape (OnDismissRequested).
const states = new WeakMap();

const slides = root => [...root.querySelectorAll('[data-pv-slide]')];
const imgAt = (root, index) => root.querySelector(`[data-pv-slide][data-index="${index}"] img`);

export function attach(dotnet, root, index) {
    if (!root) return;
    let start = null;
    const down = e => { if (!e.target.closest('[data-pv-chrome]')) start = { x: e.clientX, y: e.clientY }; };
    const up = e => {
        if (!start) return;
        const dx = e.clientX - start.x, dy = e.clientY - start.y;
        start = null;
        const current = states.get(root)?.index ?? 0;
        if (dy > 120 && Math.abs(dy) > Math.abs(dx)) dotnet.invokeMethodAsync('OnDismissRequested');
        else if (Math.abs(dx) > 60) {
            const next = current + (dx < 0 ? 1 : -1);
            if (next >= 0 && next < slides(root).length) { goTo(root, next, true); dotnet.invokeMethodAsync('OnIndexCommitted', next); }
        }
    };
    const key = e => {
        if (e.key === 'Escape') dotnet.invokeMethodAsync('OnDismissRequested');
        const current = states.get(root)?.index ?? 0;
        const next = e.key === 'ArrowRight' ? current + 1 : e.key === 'ArrowLeft' ? current - 1 : -1;
        if (next >= 0 && next < slides(root).length && next !== current) { goTo(root, next, true); dotnet.invokeMethodAsync('OnIndexCommitted', next); }
    };
    root.addEventListener('pointerdown', down);
    root.addEventListener('pointerup', up);
    document.addEventListener('keydown', key);
    states.set(root, { index, down, up, key });
    refresh(root, index);
}

export function openFrom(root, id, index) { root?.classList.add('open'); goTo(root, index, false); }

export function goTo(root, index) {
    const state = root && states.get(root);
    if (state) state.index = index;
    refresh(root, index);
}

export function refresh(root, index) {
    if (!root) return;
    for (const slide of slides(root)) slide.style.display = Number(slide.dataset.index) === index ? '' : 'none';
}

export function centerThumb(root, index) {
    root?.querySelector(`[data-strip-index="${index}"]`)?.scrollIntoView({ inline: 'center', block: 'nearest' });
}

export function setFull(root, index, url) { const img = root && imgAt(root, index); if (img && url) img.src = url; }
export function releaseFull(root, index, thumbUrl) { setFull(root, index, thumbUrl); }
export function setThumb(root, index, url) {
    const thumb = root?.querySelector(`[data-strip-index="${index}"] img, img[data-strip-index="${index}"]`);
    if (thumb && url) thumb.src = url;
}

export function rotateCurrent(root, index, url, degrees) {
    const img = root && imgAt(root, index);
    if (!img) return;
    if (url) { img.style.transform = ''; img.src = url; }
    else img.style.transform = `rotate(${degrees}deg)`;
}

export function closeTo(root) { root?.classList.remove('open'); }

export function detach(root) {
    const s = root && states.get(root);
    if (!s) return;
    root.removeEventListener('pointerdown', s.down);
    root.removeEventListener('pointerup', s.up);
    document.removeEventListener('keydown', s.key);
    states.delete(root);
}
