// Globals Zalralix calls by name: the stored theme and the interface zoom (zalralixDom is in zalralix-dom.js).
(() => {
    window.zalralixTheme = {
        get: () => localStorage.getItem('zalralix-theme'),
        apply: mode => {
            localStorage.setItem('zalralix-theme', mode);
            const dark = mode === 'dark' || (mode !== 'light' && window.matchMedia('(prefers-color-scheme: dark)').matches);
            document.documentElement.dataset.theme = dark ? 'dark' : 'light';
        }
    };
    window.zalralixZoom = {
        get: () => parseFloat(localStorage.getItem('zalralix-zoom') ?? '1') || 1,
        apply: zoom => { localStorage.setItem('zalralix-zoom', String(zoom)); document.documentElement.style.zoom = String(zoom); }
    };
    // The drop overlay shows while files are dragged over the window.
    let depth = 0;
    window.addEventListener('dragenter', e => { if (e.dataTransfer?.types.includes('Files')) { depth++; document.body.classList.add('file-drag'); } });
    window.addEventListener('dragleave', () => { if (--depth <= 0) { depth = 0; document.body.classList.remove('file-drag'); } });
    window.addEventListener('drop', () => { depth = 0; document.body.classList.remove('file-drag'); });
})();
