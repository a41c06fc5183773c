// Clicks on the overlay, in the coordinates of its view box.
const handlers = new Map();
export function attach(svg, dotnet) {
    if (!svg) return;
    const click = e => {
        const point = new DOMPoint(e.clientX, e.clientY).matrixTransform(svg.getScreenCTM().inverse());
        dotnet.invokeMethodAsync('Clicked', point.x, point.y, e.shiftKey);
    };
    svg.addEventListener('click', click);
    handlers.set(svg, click);
}
export function detach(svg) { const click = handlers.get(svg); if (click) svg.removeEventListener('click', click); handlers.delete(svg); }
