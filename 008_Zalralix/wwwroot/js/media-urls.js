// Object URLs for images handed over as bytes, kept per key so each image is created once.
const urls = new Map();
export function lookup(key) { return urls.get(key) ?? null; }
export function getOrCreate(key, bytes, mimeType) {
    if (!urls.has(key)) urls.set(key, URL.createObjectURL(new Blob([bytes], { type: mimeType || 'application/octet-stream' })));
    return urls.get(key);
}
