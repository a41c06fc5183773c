// Dragging the profile line over the compared images is not offered in this build.
export function register() { }
export function unregister() { }
