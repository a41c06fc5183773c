// Loader for CodeEditor: imports the editor module named by ModulePath and mounts it with
// `create(host, context)`. Without such a module a plain text area stands in.
export async function create(host, modulePath, dotnet, doc, options, autoFocus) {
    const context = {
        doc, options, autoFocus,
        changed: text => dotnet.invokeMethodAsync('OnDocChanged', text),
        emit: (name, payload) => dotnet.invokeMethodAsync('OnEditorEvent', name, payload === undefined ? null : JSON.stringify(payload)),
        request: async (name, payload) => {
            const reply = await dotnet.invokeMethodAsync('OnEditorRequest', name, payload === undefined ? null : JSON.stringify(payload));
            return reply == null ? null : JSON.parse(reply);
        }
    };
    const module = modulePath ? await import(modulePath).catch(() => null) : null;
    if (module?.create) return module.create(host, context);

    const area = document.createElement('textarea');
    area.className = 'cor-code-editor-text';
    area.value = doc ?? '';
    area.spellcheck = false;
    area.addEventListener('input', () => context.changed(area.value));
    host.appendChild(area);
    if (autoFocus) area.focus();
    return {
        getDoc: () => area.value,
        setDoc: text => { area.value = text ?? ''; },
        flush: () => { },
        focus: () => area.focus(),
        send: () => null,
        destroy: () => area.remove()
    };
}
