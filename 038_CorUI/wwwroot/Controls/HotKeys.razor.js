// One keydown listener for every registered HotKeys component; a match calls OnHotKey(index).
const registrations = new Map();
let nextId = 1;

document.addEventListener('keydown', e => {
    const inInput = e.target.closest?.('input, textarea, select, [contenteditable="true"]');
    const inDialog = e.target.closest?.('.cor-dialog-view');
    for (const { dotnet, bindings } of registrations.values()) {
        const index = bindings.findIndex(b =>
            b.key === e.key.toLowerCase() && !!b.ctrl === (e.ctrlKey || e.metaKey) && !!b.shift === e.shiftKey && !!b.alt === e.altKey
            && (!inInput || b.allowInInputs) && (!inDialog || b.allowInDialogs));
        if (index >= 0) {
            e.preventDefault();
            dotnet.invokeMethodAsync('OnHotKey', index);
            return;
        }
    }
});

export function register(id, dotnet, bindings) {
    if (!(id > 0)) id = nextId++;
    registrations.set(id, { dotnet, bindings });
    return id;
}

export function unregister(id) { registrations.delete(id); }
