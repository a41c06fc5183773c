// Keeps the chart in the host at the host's size.
const observers = new Map();
const resize = () => window.dispatchEvent(new Event('resize'));
export function register(host) {
    if (!host || observers.has(host)) return;
    const observer = new ResizeObserver(resize);
    observer.observe(host);
    observers.set(host, observer);
}
export function resizeNow() { resize(); }
export function unregister(host) { observers.get(host)?.disconnect(); observers.delete(host); }
