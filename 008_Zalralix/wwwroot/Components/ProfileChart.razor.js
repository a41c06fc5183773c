// Clicks on the profile chart report the clicked position as a fraction of the plot's width.
export function register(chartClass, dotnet) {
    document.querySelectorAll('.' + chartClass).forEach(chart => chart.addEventListener('click', e => {
        const box = chart.getBoundingClientRect();
        dotnet.invokeMethodAsync('OnChartClicked', (e.clientX - box.left) / box.width);
    }));
}
