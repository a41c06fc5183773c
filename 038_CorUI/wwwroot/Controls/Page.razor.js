const states = new WeakMap();
// Marks the page "scrolled" once its content leaves the top, so the title bar can show its edge.
export function registerTitlebarScrollState(page, content) {
    if (!page || !content) return false;
    const update = () => page.classList.toggle('scrolled', content.scrollTop > 0);
    content.addEventListener('scroll', update, { passive: true });
    states.set(page, { content, update });
    update();
    return true;
}
export function unregisterTitlebarScrollState(page) {
    const state = page && states.get(page);
    if (!state) return;
    state.content.removeEventListener('scroll', state.update);
    states.delete(page);
}
