// The indicator and free-line drag handles of the heightmap graphs are not drawn in this build;
// the section works through its own controls.
export function register() { }
export function unregister() { }
export function registerFreeLine() { }
export function unregisterFreeLine() { }
