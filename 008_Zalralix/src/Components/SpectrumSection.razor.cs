/*
 * Charts the reflectance spectrum of a measurement, together with its deviation, through the
 * shared `SpectrumData` chart builder. The chart is rebuilt only when a different measurement
 * instance is passed in, and it is left empty when fewer than two points can be read.
 */
using System.Collections.Generic;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;
using InfiniLore.Lucide;

namespace Zalralix.Components
{
    /// <summary>Draws the measurement's spectrum.</summary>
    public partial class SpectrumSection : ComponentBase
    {
        const string LineColour = "#6699cc";

        [Parameter] public CompactMeasurement? Measurement { get; set; }
        [Inject] IStringLocalizer<Global> L { get; set; }

        CompactMeasurement _read;
        ChartOptions? Options { get; set; }
        int _version;

        protected override void OnParametersSet()
        {
            // Compares by reference, so a new object with equal content still triggers a rebuild.
            if (!ReferenceEquals(_read, Measurement))
            {
                _read = Measurement;
                var line = SpectrumData.Read(Measurement);
                // A single point cannot form a line, so fewer than two points leaves Options null;
                // the deviation is requested for the same point count.
                Options = line is not null && line.Count > 1 ? Build(line, SpectrumData.Deviation(Measurement, line.Count)) : null;
                _version++;
            }
        }

        ChartOptions Build(IReadOnlyList<GraphCoord> line, IReadOnlyList<double>? deviation)
        {
            return SpectrumData.Chart(line, deviation, LineColour,
                L["Spectrum"].Value, L["Wavelength [nm]"].Value, L["Reflectance [%]"].Value);
        }
    }
}
