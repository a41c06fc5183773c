// The file list's keys go to the dialog; the arrows do not scroll the page.
const keys = ['ArrowUp', 'ArrowDown', 'ArrowLeft', 'ArrowRight', 'Home', 'End', 'PageUp', 'PageDown', 'Enter', 'Backspace', ' ', 'a', 'A'];
export function attach(list, dotnet) {
    if (!list) return;
    list.addEventListener('keydown', e => {
        if (e.key === 'Escape') { dotnet.invokeMethodAsync('OnEscape'); return; }
        if (!keys.includes(e.key) || (e.key.toLowerCase() === 'a' && !(e.ctrlKey || e.metaKey))) return;
        e.preventDefault();
        dotnet.invokeMethodAsync('OnKey', e.key, e.shiftKey, e.ctrlKey || e.metaKey, e.altKey);
    });
}
