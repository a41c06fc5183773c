// The Image Lab viewport: pick and measure modes are kept as classes the styles show.
export function init(viewport) {
    return {
        reset: () => viewport?.classList.remove('picking', 'measuring'),
        setPick: on => viewport?.classList.toggle('picking', on),
        setMeasure: on => viewport?.classList.toggle('measuring', on)
    };
}
