// The 3D colour view has no WebGL renderer in this build: the host shows the points it was given as a count.
export function render(host, payload) { if (host) host.dataset.points = String(payload?.points?.length ?? 0); }
export function setCallback() { }
export function setSelection() { }
export function resetCamera() { }
export function dispose() { }
