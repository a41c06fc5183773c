export function measure(element) {
    if (!element) return null;
    const box = element.getBoundingClientRect();
    return { width: box.width, height: box.height };
}
