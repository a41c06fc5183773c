using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;
using Zalralix.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalralix.Components.Import;

/// <summary>
/// A spectrometer file says neither what kind of light a spectrum describes nor what the
/// values are. The choice is not encoded in the data and cannot be recovered from it later,
/// so an import asks instead of guessing; the quantity decides which of the colour
/// calculations the spectrum gets.
///
/// Modal: the import waits for the answer, so a batch pauses on the first undecided spectrum
/// and carries on with the chosen quantity.
/// </summary>
public partial class SpectrumQuantityDialog : CorDialog, IDisposable
{
    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;

    public override string Title { get; set; } = "What is this spectrum?";

    public override int Width { get; set; } = 560;

    public override int Height { get; set; } = 500;

    /// <summary>Which file, and why the standing assumption does not apply to it.</summary>
    [Parameter]
    public SpectrumQuantityContext? Context { get; set; }

    /// <summary>
    /// Completes with the answer; completes with <c>null</c> when the dialog is closed
    /// without one, so the import neither hangs nor imports an invented quantity.
    /// </summary>
    [Parameter]
    public TaskCompletionSource<SpectrumQuantityAnswer?>? Completion { get; set; }

    /// <summary>
    /// Starts on, so a batch asks once unless the user turns this off.
    /// </summary>
    private bool _forAll = true;

    private IEnumerable<(SpectrumQuantity quantity, string title, string hint, string icon)> Choices =>
    [
        (SpectrumQuantity.Reflectance, L["Reflectance in %"],
         L["Light reflected by the sample relative to the white reference; with L*a*b*, CAM16 and colour differences."],
         "sun"),
        (SpectrumQuantity.Transmittance, L["Transmittance in %"],
         L["Light passing through the sample relative to the reference; with the colour of the transmitted light."],
         "layers"),
        (SpectrumQuantity.RawCounts, L["Raw counts"],
         L["Detector counts or another quantity; stored without colour values."],
         "activity"),
    ];

    // Stated as what was found, not as a statement about what the file should have said.
    private string Reason => Context?.Referenced switch
    {
        true => L["The file says a dark and a reference spectrum were taken, so reflectance is likely."],
        false => L["The file says no dark or reference spectrum was taken, so these are likely raw counts."],
        null => L["The suggestion follows from the range of the values."],
    };

    /// <summary>
    /// The answer is set before Close, since Close can lead to Dispose, whose null would otherwise
    /// win. With TrySetResult, only the first completion counts.
    /// </summary>
    private async Task Finish(SpectrumQuantity quantity)
    {
        // The "for all" flag is only true inside a batch. Outside one, the hidden toggle's default
        // true must not apply to later imports.
        Completion?.TrySetResult(new SpectrumQuantityAnswer(quantity, Context?.InBatch == true && _forAll));
        await Close();
    }

    /// <summary>
    /// Null, not a quantity: the caller treats it as "import nothing". No placeholder quantity is
    /// stored for the file.
    /// </summary>
    private async Task Cancel()
    {
        Completion?.TrySetResult(null);
        await Close();
    }

    /// <summary>
    /// After Finish or Cancel, the task is already complete, so this null is ignored and the given
    /// answer stays.
    /// </summary>
    public void Dispose()
    {
        // The dialog can be torn down without an answer (navigating away, changing the tab).
        Completion?.TrySetResult(null);
    }
}
