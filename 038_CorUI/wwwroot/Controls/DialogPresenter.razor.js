// Shows and hides the dialogs DialogPresenter renders; reports Escape and backdrop dismissals back.
const dialogs = new Map();

export function initialize() {
    document.addEventListener('keydown', e => {
        if (e.key !== 'Escape') return;
        const top = [...dialogs.values()].reverse().find(d => d.topmost && d.dismissWithEscape);
        if (!top) return;
        e.preventDefault();
        top.dotnet.invokeMethodAsync('OnEscapePressed', top.id);
    });
}

export function present(view, travel, surface, dotnet, id, dismissWithEscape, topmost) {
    const state = { view, surface, dotnet, id, dismissWithEscape, topmost, returnFocus: document.activeElement };
    dialogs.set(travel, state);
    view.addEventListener('mousedown', e => {
        if (e.target === view) dotnet.invokeMethodAsync('OnTravelDismissed', id);
    });
    travel.classList.add('open');
    if (topmost) (surface.querySelector('[autofocus]') || view).focus();
}

export function restore(travel) { travel?.classList.add('open'); }

export function dismiss(travel) { travel?.classList.remove('open'); }

export function setTopmost(travel, topmost, focus) {
    const state = dialogs.get(travel);
    if (!state) return;
    state.topmost = topmost;
    if (focus) state.view.focus();
}

// Returns true when focus went back to where it was before the dialog opened.
export function dispose(travel, wasTopmost) {
    const state = dialogs.get(travel);
    dialogs.delete(travel);
    if (!state || !wasTopmost || !state.returnFocus?.isConnected) return false;
    state.returnFocus.focus();
    return true;
}
