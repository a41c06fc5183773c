// Draws image A against image B on a canvas in the chosen ImageCompareMode and reports
// loading (OnImagesLoading/OnImagesReady), the wipe position (OnWipeMoved) and difference stats (OnStats).
const states = new WeakMap();

const load = url => new Promise((resolve, reject) => {
    const img = new Image();
    img.crossOrigin = 'anonymous';
    img.onload = () => resolve(img);
    img.onerror = reject;
    img.src = url;
});

const hex = color => {
    const m = /^#?([0-9a-f]{6})/i.exec(color || '');
    const v = m ? parseInt(m[1], 16) : 0xff0000;
    return [v >> 16 & 255, v >> 8 & 255, v & 255];
};

export function init(container, canvas, dotnet) {
    const state = { container, canvas, dotnet, params: null, a: null, b: null, urls: '', timer: null };
    let dragging = false;
    const setWipe = e => {
        const r = canvas.getBoundingClientRect();
        const p = state.params?.wipeH ? (e.clientY - r.top) / r.height : (e.clientX - r.left) / r.width;
        state.params.wipePos = Math.max(0, Math.min(1, p));
        draw(state);
        dotnet.invokeMethodAsync('OnWipeMoved', state.params.wipePos);
    };
    canvas.addEventListener('pointerdown', e => { if (state.params?.mode === 'Wipe') { dragging = true; canvas.setPointerCapture(e.pointerId); setWipe(e); } });
    canvas.addEventListener('pointermove', e => { if (dragging) setWipe(e); });
    canvas.addEventListener('pointerup', () => { dragging = false; });
    states.set(canvas, state);
}

export async function update(canvas, params) {
    const state = states.get(canvas);
    if (!state) return;
    state.params = params;
    const urls = params.a + '|' + params.b;
    if (urls !== state.urls) {
        state.urls = urls;
        state.dotnet.invokeMethodAsync('OnImagesLoading');
        try {
            [state.a, state.b] = await Promise.all([load(params.a), load(params.b)]);
        } catch {
            state.a = state.b = null;
        }
        state.dotnet.invokeMethodAsync('OnImagesReady');
    }
    draw(state);
}

function pixels(img, w, h) {
    const c = document.createElement('canvas');
    c.width = w; c.height = h;
    const g = c.getContext('2d', { willReadFrequently: true });
    g.drawImage(img, 0, 0, w, h);
    return g.getImageData(0, 0, w, h);
}

function draw(state) {
    const { canvas, a, b, params: p } = state;
    clearInterval(state.timer);
    if (!a || !b || !p) return;
    const w = a.naturalWidth, h = a.naturalHeight;
    canvas.width = w; canvas.height = h;
    const g = canvas.getContext('2d');
    switch (p.mode) {
        case 'Blend':
            g.drawImage(a, 0, 0, w, h); g.globalAlpha = p.opacity; g.drawImage(b, 0, 0, w, h); g.globalAlpha = 1;
            return;
        case 'Wipe': {
            g.drawImage(a, 0, 0, w, h);
            const x = p.wipeH ? 0 : w * p.wipePos, y = p.wipeH ? h * p.wipePos : 0;
            g.save(); g.beginPath(); g.rect(x, y, w - x, h - y); g.clip(); g.drawImage(b, 0, 0, w, h); g.restore();
            g.strokeStyle = p.wipeLine || '#fff'; g.lineWidth = 2; g.beginPath();
            if (p.wipeH) { g.moveTo(0, y); g.lineTo(w, y); } else { g.moveTo(x, 0); g.lineTo(x, h); }
            g.stroke();
            return;
        }
        case 'Blink': {
            let showB = false;
            g.drawImage(a, 0, 0, w, h);
            state.timer = setInterval(() => { showB = !showB; g.drawImage(showB ? b : a, 0, 0, w, h); }, p.blinkInterval || 500);
            return;
        }
        case 'Checkerboard': {
            const t = p.tileSize || 32;
            g.drawImage(a, 0, 0, w, h);
            for (let y = 0; y < h; y += t) for (let x = 0; x < w; x += t)
                if (((x / t) + (y / t)) % 2) g.drawImage(b, x * b.naturalWidth / w, y * b.naturalHeight / h, t * b.naturalWidth / w, t * b.naturalHeight / h, x, y, t, t);
            return;
        }
    }
    // The per-pixel modes.
    const da = pixels(a, w, h), db = pixels(b, w, h), out = g.createImageData(w, h);
    const [hr, hg, hb] = hex(p.highlight);
    let different = 0, sum = 0, max = 0;
    for (let i = 0; i < da.data.length; i += 4) {
        const d = (Math.abs(da.data[i] - db.data[i]) + Math.abs(da.data[i + 1] - db.data[i + 1]) + Math.abs(da.data[i + 2] - db.data[i + 2])) / 3;
        sum += d; if (d > max) max = d;
        const over = d > p.threshold;
        if (over) different++;
        let r, gr, bl;
        switch (p.mode) {
            case 'DiffMask': [r, gr, bl] = over ? [hr, hg, hb] : [da.data[i] / 3, da.data[i + 1] / 3, da.data[i + 2] / 3]; break;
            case 'Subtract': r = Math.abs(da.data[i] - db.data[i]); gr = Math.abs(da.data[i + 1] - db.data[i + 1]); bl = Math.abs(da.data[i + 2] - db.data[i + 2]); break;
            case 'Heatmap': { const t = Math.min(1, d / 128); r = 255 * t; gr = 255 * (1 - Math.abs(t - 0.5) * 2); bl = 255 * (1 - t); break; }
            case 'InvertBlend': r = (da.data[i] + 255 - db.data[i]) / 2; gr = (da.data[i + 1] + 255 - db.data[i + 1]) / 2; bl = (da.data[i + 2] + 255 - db.data[i + 2]) / 2; break;
            default: [r, gr, bl] = over ? [hr, hg, hb] : [da.data[i], da.data[i + 1], da.data[i + 2]]; break; // EdgeOverlay
        }
        out.data[i] = r; out.data[i + 1] = gr; out.data[i + 2] = bl; out.data[i + 3] = 255;
    }
    g.putImageData(out, 0, 0);
    const count = da.data.length / 4;
    state.dotnet.invokeMethodAsync('OnStats', 100 * different / count, sum / count, max);
}

export function dispose(canvas) {
    const state = states.get(canvas);
    if (state) clearInterval(state.timer);
    states.delete(canvas);
}
