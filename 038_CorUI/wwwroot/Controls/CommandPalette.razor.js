export function focusElement(el) { el?.focus(); }
export function scrollActiveIntoView(results) {
    results?.querySelector('.active, [aria-selected="true"]')?.scrollIntoView({ block: 'nearest' });
}
