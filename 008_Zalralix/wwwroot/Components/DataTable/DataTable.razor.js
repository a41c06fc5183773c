// Keyboard, focus, scrolling and the metric label width of the measurement table.
export function focusTable(table) { table?.focus({ preventScroll: true }); }
export function initKeyboard(table, dotnet) {
    table?.addEventListener('keydown', e => {
        if (!['ArrowUp', 'ArrowDown', 'Home', 'End', 'PageUp', 'PageDown', 'Enter', 'a', 'c'].includes(e.key)) return;
        if ((e.key === 'a' || e.key === 'c') && !(e.ctrlKey || e.metaKey)) return;
        e.preventDefault();
        dotnet.invokeMethodAsync('OnTableKey', e.key, e.ctrlKey || e.metaKey, e.shiftKey);
    });
}
export function scrollToSelectedRow(table, rowIndex, headerCount) {
    table?.querySelectorAll('tr')[rowIndex + headerCount]?.scrollIntoView({ block: 'nearest' });
}
export function measureMetricLabels(table) {
    let width = 0;
    table?.querySelectorAll('.metric-label').forEach(label => { width = Math.max(width, label.scrollWidth); });
    return width;
}
export function initLabelResize() { }
export function initColumnDrag() { }
const viewports = new Map();
export function initHorizontalViewport(table, dotnet) {
    const scroller = table?.parentElement;
    if (!scroller) return;
    const report = () => dotnet.invokeMethodAsync('OnHorizontalViewportChanged', scroller.scrollLeft, scroller.clientWidth);
    scroller.addEventListener('scroll', report, { passive: true });
    viewports.set(table, { scroller, report });
    report();
}
export function refreshHorizontalViewport(table) { viewports.get(table)?.report(); }
export function disposeHorizontalViewport(table) {
    const viewport = viewports.get(table);
    viewport?.scroller.removeEventListener('scroll', viewport.report);
    viewports.delete(table);
}
