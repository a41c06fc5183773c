// A double click on the tile opens the image viewer.
const handlers = new Map();
export function attach(tile, dotnet) {
    if (!tile) return;
    const open = () => dotnet.invokeMethodAsync('OpenFromTile');
    tile.addEventListener('dblclick', open);
    handlers.set(tile, open);
}
export function detach(tile) { const open = handlers.get(tile); if (open) tile.removeEventListener('dblclick', open); handlers.delete(tile); }
