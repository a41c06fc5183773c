// Annotates an image on a canvas (draw, arrow, text; select is a no-op pointer) and renders the
// result. Annotations are kept as JSON: [{ tool, color, width, points: [[x,y],...], text }].
const states = new WeakMap();

const load = url => new Promise((resolve, reject) => {
    const img = new Image();
    img.crossOrigin = 'anonymous';
    img.onload = () => resolve(img);
    img.onerror = reject;
    img.src = url;
});

function paint(g, img, annotations, degrees) {
    const turned = degrees % 180 !== 0;
    const w = turned ? img.naturalHeight : img.naturalWidth, h = turned ? img.naturalWidth : img.naturalHeight;
    g.canvas.width = w; g.canvas.height = h;
    g.save(); g.translate(w / 2, h / 2); g.rotate(degrees * Math.PI / 180);
    g.drawImage(img, -img.naturalWidth / 2, -img.naturalHeight / 2); g.restore();
    for (const a of annotations) {
        g.strokeStyle = g.fillStyle = a.color; g.lineWidth = a.width; g.lineCap = g.lineJoin = 'round';
        const [first, ...rest] = a.points;
        if (!first) continue;
        if (a.tool === 'text') { g.font = `${a.width * 3}px sans-serif`; g.fillText(a.text || '', first[0], first[1]); continue; }
        g.beginPath(); g.moveTo(first[0], first[1]);
        for (const [x, y] of rest) g.lineTo(x, y);
        g.stroke();
        const last = a.points[a.points.length - 1];
        if (a.tool === 'arrow' && last !== first) {
            const angle = Math.atan2(last[1] - first[1], last[0] - first[0]), size = a.width * 3;
            g.beginPath();
            g.moveTo(last[0] - size * Math.cos(angle - 0.5), last[1] - size * Math.sin(angle - 0.5));
            g.lineTo(last[0], last[1]);
            g.lineTo(last[0] - size * Math.cos(angle + 0.5), last[1] - size * Math.sin(angle + 0.5));
            g.stroke();
        }
    }
}

export async function init(canvas, dotnet, options) {
    const state = { tool: 'draw', color: options.color, width: options.width, rotation: options.rotation || 0, annotations: JSON.parse(options.annotations || '[]'), img: null };
    states.set(canvas, state);
    state.img = await load(options.url);
    const g = canvas.getContext('2d');
    const redraw = () => paint(g, state.img, state.annotations, state.rotation);
    redraw();
    const point = e => {
        const r = canvas.getBoundingClientRect();
        return [(e.clientX - r.left) * canvas.width / r.width, (e.clientY - r.top) * canvas.height / r.height];
    };
    let current = null;
    canvas.addEventListener('pointerdown', e => {
        if (state.tool === 'select') return;
        if (state.tool === 'text') {
            const text = prompt('');
            if (text) { state.annotations.push({ tool: 'text', color: state.color, width: state.width, points: [point(e)], text }); redraw(); }
            return;
        }
        current = { tool: state.tool, color: state.color, width: state.width, points: [point(e)] };
        state.annotations.push(current);
        canvas.setPointerCapture(e.pointerId);
    });
    canvas.addEventListener('pointermove', e => {
        if (!current) return;
        if (current.tool === 'arrow') current.points[1] = point(e); else current.points.push(point(e));
        redraw();
    });
    canvas.addEventListener('pointerup', () => { current = null; });
    state.redraw = redraw;
    dotnet.invokeMethodAsync('OnImageReady');
}

export function setTool(canvas, tool) { const s = states.get(canvas); if (s) s.tool = tool; }
export function setColor(canvas, color) { const s = states.get(canvas); if (s) s.color = color; }
export function setWidth(canvas, width) { const s = states.get(canvas); if (s) s.width = width; }
export function undo(canvas) { const s = states.get(canvas); if (s) { s.annotations.pop(); s.redraw?.(); } }

export function commit(canvas) {
    const s = states.get(canvas);
    if (!s?.img) return null;
    s.redraw();
    return { annotationsJson: JSON.stringify(s.annotations), renderedUrl: canvas.toDataURL('image/png') };
}

export function dispose(canvas) { states.delete(canvas); }

export async function renderFlattened(originalUrl, annotationsJson, extraDegrees) {
    const img = await load(originalUrl);
    const canvas = document.createElement('canvas');
    paint(canvas.getContext('2d'), img, JSON.parse(annotationsJson || '[]'), extraDegrees || 0);
    return { annotationsJson: annotationsJson || '[]', renderedUrl: canvas.toDataURL('image/png') };
}
