// Filters typing to a number and commits the text on Enter or blur (OnValueCommitted).
const states = new WeakMap();

export function attach(input, dotnet, options) {
    if (!input) return;
    const allowed = options.allowNegative ? /[^0-9.,-]/g : /[^0-9.,]/g;
    const onInput = () => {
        let text = input.value.replace(allowed, '');
        if (options.maxDecimals != null) {
            const m = text.match(new RegExp(`^(-?\\d*)([.,]\\d{0,${options.maxDecimals}})?`));
            if (m) text = m[0];
        }
        if (text !== input.value) input.value = text;
    };
    const commit = () => dotnet.invokeMethodAsync('OnValueCommitted', input.value === '' ? null : input.value);
    const onKey = e => { if (e.key === 'Enter') commit(); };
    const onFocus = () => { if (options.selectAllOnFocus) input.select(); };
    input.addEventListener('input', onInput);
    input.addEventListener('blur', commit);
    input.addEventListener('keydown', onKey);
    input.addEventListener('focus', onFocus);
    states.set(input, { onInput, commit, onKey, onFocus });
    if (options.value != null) input.value = options.value;
}

export function setValue(input, value) { if (input && document.activeElement !== input) input.value = value ?? ''; }

export function detach(input) {
    const s = input && states.get(input);
    if (!s) return;
    input.removeEventListener('input', s.onInput);
    input.removeEventListener('blur', s.commit);
    input.removeEventListener('keydown', s.onKey);
    input.removeEventListener('focus', s.onFocus);
    states.delete(input);
}
