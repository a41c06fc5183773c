// Places the dropdown panel under its anchor and closes it on an outside click or Escape.
let listeners = null;

export function open(panel, anchor) {
    if (!panel || !anchor) return;
    const r = anchor.getBoundingClientRect();
    panel.style.position = 'fixed';
    panel.style.left = `${r.left}px`;
    panel.style.top = `${r.bottom + 4}px`;
    panel.style.minWidth = `${r.width}px`;
    panel.classList.add('open');
}

export function close(panel) { panel?.classList.remove('open'); }

export function registerInteractions(panel, anchor, dotnet) {
    unregisterInteractions();
    const down = e => { if (!panel.contains(e.target) && !anchor.contains(e.target)) dotnet.invokeMethodAsync('OnRequestClose'); };
    const key = e => { if (e.key === 'Escape') dotnet.invokeMethodAsync('OnRequestClose'); };
    document.addEventListener('mousedown', down, true);
    document.addEventListener('keydown', key, true);
    listeners = { down, key };
}

export function unregisterInteractions() {
    if (!listeners) return;
    document.removeEventListener('mousedown', listeners.down, true);
    document.removeEventListener('keydown', listeners.key, true);
    listeners = null;
}

export function blurAnchor(anchor) { anchor?.querySelector('input, button')?.blur(); }
