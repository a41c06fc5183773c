/*
 * Loads height-map plot data for one measurement and metric on a background task, and renders the
 * graph section, a localized failure message or a spinner. OnParametersSet starts a load only when
 * the measurement/metric key changes, and cancels any earlier load first. The background task
 * picks a resolver by metric id and hands its result back through InvokeAsync, which sets `_plot`
 * or `_failed` and requests a re-render. BuildRenderTree reads those two fields to choose what to
 * show, and Dispose cancels whatever load is still pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components;

/// <summary>
/// Lazy-loads Pd3D height-map data for one measurement and renders the
/// existing <see cref="HeightmapGraphsSection"/>. Resolution runs off the
/// UI thread, and a spinner is shown until it completes.
/// </summary>
public class HeightmapTabSection : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;

    /// <summary>Compact measurement whose height data is shown.</summary>
    [Parameter, EditorRequired] public required CompactMeasurement Measurement { get; set; }

    /// <summary>Which Pd3D metric to show.</summary>
    [Parameter, EditorRequired] public required HeightmapMetricDescriptor Descriptor { get; set; }

    private GlossPlot3DData? _plot;
    private bool _failed;
    /// <summary>
    /// Key of the most recent load started; matching it lets re-renders with unchanged parameters
    /// skip reloading.
    /// </summary>
    private string? _loadedKey;
    private CancellationTokenSource? _cts;

    protected override void OnParametersSet()
    {
        // For example, identifier "M1" with metric "Pd3D0001" gives "M1::Pd3D0001".
        string key = Measurement.Identifier + "::" + Descriptor.MetricId;
        if (_loadedKey == key)
            return;

        _loadedKey = key;
        _plot = null;
        _failed = false;

        // Cancelling the previous source makes its still-running task drop its result at the
        // cancellation checks below, so a stale plot cannot overwrite the new one.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Capture so a re-render with a different tab cannot race us.
        var measurement = Measurement;
        var descriptor = Descriptor;

        _ = Task.Run(async () =>
        {
            (bool ok, GlossPlot3DData? data) resolved;
            // Only "Pd3D0002" goes through the gloss-specific resolver; every other metric id is
            // passed to the generic resolver.
            if (descriptor.MetricId == "Pd3D0002")
                resolved = await GlossCompactMeasurementParser.TryResolveGlossPlot3D(
                    measurement, MeasurementService.LoadFile, ct);
            else
                resolved = await GlossCompactMeasurementParser.TryResolvePlot3D(
                    measurement, descriptor.MetricId, MeasurementService.LoadFile, ct);

            // Skips marshalling to the renderer at all when a newer load or Dispose has already
            // cancelled this one.
            if (ct.IsCancellationRequested)
                return;

            await InvokeAsync(() =>
            {
                // Checked again on the renderer's dispatcher, because cancellation can happen
                // between the first check and this callback running.
                if (ct.IsCancellationRequested)
                    return;
                // Any result other than ok with non-null data counts as a failure, so the spinner
                // gives way to the missing-data message.
                _plot = resolved is { ok: true, data: not null } ? resolved.data : null;
                _failed = _plot == null;
                StateHasChanged();
            });
        }, ct);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_plot != null)
        {
            __builder.OpenComponent<HeightmapGraphsSection>(0);
            __builder.AddComponentParameter(1, "Measurement", Measurement);
            __builder.AddComponentParameter(2, "Plot", _plot);
            __builder.AddComponentParameter(3, "Descriptor", Descriptor);
            __builder.CloseComponent();
        }
        else if (_failed)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "heightmap-tab-state");
            __builder.AddContent(6, (string)L["Heightmap preview unavailable ({0} height data missing).", Descriptor.MetricId]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "heightmap-tab-state");
            __builder.OpenComponent<Spinner>(9);
            __builder.AddComponentParameter(10, "Size", Spinner.SpinnerSize.Large);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Cancels any in-flight load so its callback never touches state after the component is gone.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
