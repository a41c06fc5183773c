// Global DOM helpers the pages call as zalralixDom.*; loaded once by the host page.
window.zalralixDom = {
    focusAndSelect(input) {
        if (!input) return;
        input.focus();
        input.select?.();
    },
    // Calls the named .NET method each time the window regains focus.
    onWindowFocus(dotnet, method) {
        window.addEventListener('focus', () => dotnet.invokeMethodAsync(method).catch(() => { }));
    },
    // True while focus sits in a control that uses the keyboard itself (text fields, lists, editors).
    focusHandlesKeys() {
        const element = document.activeElement;
        if (!element || element === document.body) return false;
        return element.matches('input, textarea, select, button, [contenteditable=""], [contenteditable="true"], [role="listbox"], [role="textbox"]');
    }
};
