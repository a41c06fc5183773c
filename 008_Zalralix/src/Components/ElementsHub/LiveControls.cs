/*
 * Offers an instrument's exposure and live-view settings through the hub's calibration operations.
 * Load asks the hub which operations the device lists and sets the two flags from them.
 * SetExposure and SetAutoStretch both send their operation through Run. The cached values change
 * only after a successful call, so they always reflect what this instance last applied. Any
 * exception other than cancellation is caught and kept in Failure, while a cancellation reaches
 * the caller.
 */
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>
/// The camera settings a live pane offers for one instrument: the hub operations "setExposure"
/// (exposureMs, gain) and "setLiveView" (autoStretch), where the instrument lists them. Values
/// show what was last applied here; a failed apply is kept in <see cref="Failure"/>.
/// </summary>
public sealed class LiveControls(IElementsHubService hub, string deviceIdentifier)
{
    const string ExposureOperation = "setExposure";
    const string LiveViewOperation = "setLiveView";

    public bool CanSetExposure { get; private set; }
    public bool CanSetLiveView { get; private set; }
    public bool HasAny => CanSetExposure || CanSetLiveView;
    public double? ExposureMs { get; private set; }
    public double? Gain { get; private set; }
    public bool AutoStretch { get; private set; } = true;
    public Exception? Failure { get; private set; }

    /// <summary>Reads which of the settings the instrument offers; an unreachable hub offers none.</summary>
    public async Task Load(CancellationToken cancellationToken)
    {
        try
        {
            var operations = await hub.GetCalibrations(deviceIdentifier, cancellationToken);
            CanSetExposure = operations.Any(operation => operation.Identifier == ExposureOperation);
            CanSetLiveView = operations.Any(operation => operation.Identifier == LiveViewOperation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // If the operations cannot be read, both settings are hidden rather than offered
            // blindly.
            CanSetExposure = CanSetLiveView = false;
        }
    }

    public async Task<bool> SetExposure(double? exposureMs = null, double? gainDb = null, CancellationToken cancellationToken = default)
    {
        List<ElementsHubParameter> parameters = [];
        // Only the values given are sent. With both null, the operation still runs with no
        // parameters.
        if (exposureMs is { } exposure) parameters.Add(new ElementsHubParameter("exposureMs", exposure));
        if (gainDb is { } gain) parameters.Add(new ElementsHubParameter("gain", gain));
        if (!await Run(ExposureOperation, parameters, cancellationToken))
            return false;
        // An omitted value keeps the last applied one. For example, SetExposure(gainDb: 6) after
        // an exposure of 20 leaves ExposureMs at 20 and sets Gain to 6.
        ExposureMs = exposureMs ?? ExposureMs;
        Gain = gainDb ?? Gain;
        return true;
    }

    public async Task<bool> SetAutoStretch(bool autoStretch, CancellationToken cancellationToken = default)
    {
        if (!await Run(LiveViewOperation, [new ElementsHubParameter("autoStretch", autoStretch)], cancellationToken))
            return false;
        AutoStretch = autoStretch;
        return true;
    }

    async Task<bool> Run(string operation, List<ElementsHubParameter> parameters, CancellationToken cancellationToken)
    {
        try
        {
            await hub.ExecuteCalibration(deviceIdentifier, operation, parameters, cancellationToken);
            // Success clears any earlier error, so Failure only ever describes the most recent
            // apply.
            Failure = null;
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Failure = exception;
            return false;
        }
    }
}
