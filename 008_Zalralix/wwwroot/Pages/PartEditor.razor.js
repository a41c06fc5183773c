// A click on the part's image places a measurement point, as fractions of the image's size.
export function init(area, dotnet) {
    area?.addEventListener('click', e => {
        const image = area.querySelector('img') ?? area;
        const box = image.getBoundingClientRect();
        if (e.clientX < box.left || e.clientX > box.right || e.clientY < box.top || e.clientY > box.bottom) return;
        dotnet.invokeMethodAsync('OnImageClicked', (e.clientX - box.left) / box.width, (e.clientY - box.top) / box.height);
    });
}
