// The editor module CorUI's CodeEditor loads: a text area with save (Ctrl+S), completions
// (Ctrl+Space, first suggestion), reveal and diagnostics shown as its title.
export function create(host, context) {
    const options = context.options ?? {};
    const area = document.createElement(options.singleLine ? 'input' : 'textarea');
    area.className = 'cor-code-editor-text';
    area.spellcheck = false;
    area.value = context.doc ?? '';
    if (options.placeholder) area.placeholder = options.placeholder;
    area.addEventListener('input', () => context.changed(area.value));
    area.addEventListener('keydown', async e => {
        if ((e.ctrlKey || e.metaKey) && e.key === 's') { e.preventDefault(); context.emit('save'); }
        if (e.ctrlKey && e.key === ' ') {
            e.preventDefault();
            const reply = await context.request('complete', area.selectionStart);
            const item = reply?.items?.[0];
            if (item) {
                area.setRangeText(item.insertText, reply.from, area.selectionStart, 'end');
                context.changed(area.value);
            }
        }
    });
    host.appendChild(area);
    if (context.autoFocus) area.focus();
    return {
        getDoc: () => area.value,
        setDoc: text => { area.value = text ?? ''; },
        flush: () => context.changed(area.value),
        focus: () => area.focus(),
        send: (name, payload) => {
            const data = payload ? JSON.parse(payload) : null;
            if (name === 'diagnostics') area.title = (data ?? []).map(d => `${d.line}:${d.column} ${d.message}`).join('\n');
            if (name === 'reveal' && data) {
                const lines = area.value.split('\n');
                let offset = 0;
                for (let i = 0; i < data.line - 1 && i < lines.length; i++) offset += lines[i].length + 1;
                area.focus();
                area.setSelectionRange(offset + data.column - 1, offset + data.column - 1);
            }
            return null;
        },
        destroy: () => area.remove()
    };
}
