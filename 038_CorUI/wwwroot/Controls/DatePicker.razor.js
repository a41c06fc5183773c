// Keyboard navigation of the day grid: keys go to MoveFocusFrom, focus changes to FocusedDayChanged.
const states = new WeakMap();
const keys = ['ArrowLeft', 'ArrowRight', 'ArrowUp', 'ArrowDown', 'Home', 'End', 'PageUp', 'PageDown'];

export function attach(grid, dotnet) {
    if (!grid) return;
    const onKey = e => {
        const day = e.target.closest?.('[data-day]')?.dataset.day;
        if (!day || !keys.includes(e.key)) return;
        e.preventDefault();
        dotnet.invokeMethodAsync('MoveFocusFrom', e.key, day);
    };
    const onFocus = e => {
        const day = e.target.closest?.('[data-day]')?.dataset.day;
        if (day) dotnet.invokeMethodAsync('FocusedDayChanged', day);
    };
    grid.addEventListener('keydown', onKey);
    grid.addEventListener('focusin', onFocus);
    states.set(grid, { onKey, onFocus });
}

export function focusDay(grid, day) { grid?.querySelector(`[data-day="${day}"]`)?.focus(); }

export function detach(grid) {
    const s = grid && states.get(grid);
    if (!s) return;
    grid.removeEventListener('keydown', s.onKey);
    grid.removeEventListener('focusin', s.onFocus);
    states.delete(grid);
}
