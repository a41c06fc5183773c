// Sample files dropped on the editor are handed over as base64; very large ones are refused.
const maxBytes = 20 * 1024 * 1024;
export function registerDropZone(zone, dotnet) {
    const over = e => e.preventDefault();
    const drop = async e => {
        e.preventDefault();
        for (const file of e.dataTransfer?.files ?? []) {
            if (file.size > maxBytes) { dotnet.invokeMethodAsync('OnSampleRejected', file.name, file.size); continue; }
            const bytes = new Uint8Array(await file.arrayBuffer());
            let text = '';
            for (let i = 0; i < bytes.length; i += 0x8000) text += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
            dotnet.invokeMethodAsync('OnSampleDropped', file.name, btoa(text));
        }
    };
    zone.addEventListener('dragover', over);
    zone.addEventListener('drop', drop);
    return { dispose: () => { zone.removeEventListener('dragover', over); zone.removeEventListener('drop', drop); } };
}
