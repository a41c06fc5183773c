export function size(image) { return image ? [image.naturalWidth, image.naturalHeight] : [0, 0]; }
