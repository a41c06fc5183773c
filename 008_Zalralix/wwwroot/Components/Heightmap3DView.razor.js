// The 3D heightmap has no WebGL renderer in this build; the 2D heightmap views show the data.
export function render() { }
export function setLightCallback() { }
export function initCamera() { }
export function updateCut() { }
export function dispose() { }
