using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services;

/// <summary>
/// What one Elements-Hub trigger looks like on screen: which category it files under (a <c>Correction</c>
/// is fired separately and applied to every reading) and which options it takes.
/// </summary>
public static class HubTriggers
{
    public const string CorrectionCategory = "Correction";

    /// <summary>
    /// These keys are filled in by the app itself, so Options never offers them to an operator even
    /// when the trigger declares them.
    /// </summary>
    private static readonly HashSet<string> SetByZalralix = new(StringComparer.OrdinalIgnoreCase)
    {
        "remoteTrigger", "metricGroupKeys"
    };

    /// <summary>
    /// Parameters of any other type are hidden from the operator. The lookup is case-insensitive,
    /// which matches the lowered switch in Parse.
    /// </summary>
    private static readonly HashSet<string> OperatorTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Boolean", "Integer", "Double", "String"
    };

    /// <summary>The triggers grouped under <c>Correction</c> - fired alongside a measurement, not instead of it.</summary>
    public static IReadOnlyList<ElementsHubMeasurementTrigger> Corrections(IEnumerable<ElementsHubMeasurementTrigger> triggers) =>
        triggers.Where(IsCorrection).ToList();

    /// <summary>Every trigger that is not a correction - the measurements a channel is fired to take.</summary>
    public static IReadOnlyList<ElementsHubMeasurementTrigger> Measurements(IEnumerable<ElementsHubMeasurementTrigger> triggers) =>
        triggers.Where(trigger => !IsCorrection(trigger)).ToList();

    /// <summary>
    /// The measurement an operator chose, or the first one when none is chosen - so switching the device
    /// lands somewhere sensible every time.
    /// </summary>
    public static ElementsHubMeasurementTrigger? MeasureTrigger(IEnumerable<ElementsHubMeasurementTrigger> triggers, string? chosen)
    {
        IReadOnlyList<ElementsHubMeasurementTrigger> measurements = Measurements(triggers);
        // The identifier match is exact and case-sensitive, unlike the category match. A chosen
        // identifier that is null or no longer offered falls back to the first measurement. The
        // result is null only when the device has no measurements at all.
        return measurements.FirstOrDefault(trigger => trigger.Identifier == chosen) ?? measurements.FirstOrDefault();
    }

    /// <summary>
    /// The options an operator chooses - the declared ones of a plain type. The plumbing
    /// <c>remoteTrigger</c> and <c>metricGroupKeys</c> are filled in by Zalralix.
    /// </summary>
    public static IReadOnlyList<ElementsHubParameterDefinition> Options(ElementsHubMeasurementTrigger trigger) =>
        trigger.Parameters
            .Where(option => OperatorTypes.Contains(option.Type) && !SetByZalralix.Contains(option.Key))
            .ToList();

    /// <summary>
    /// The options an operator filled in that the trigger declares, ready to fire - values that do not
    /// parse as their declared type, and options left empty, are left at the device's own default.
    /// </summary>
    public static List<ElementsHubParameter> ToParameters(ElementsHubMeasurementTrigger trigger, IReadOnlyDictionary<string, string> values)
    {
        List<ElementsHubParameter> parameters = new();
        foreach (ElementsHubParameterDefinition option in Options(trigger))
        {
            // Options the trigger does not declare are ignored even when values holds them. The
            // lookup uses the dictionary's own comparer, while keys are filtered with
            // OrdinalIgnoreCase.
            if (values.TryGetValue(option.Key, out string? text) && Parse(option, text) is { } parsed)
            {
                parameters.Add(new ElementsHubParameter(option.Key, parsed));
            }
        }

        return parameters;
    }

    /// <summary>One option's text as its declared type, or <see langword="null"/> when blank or unreadable.</summary>
    public static object? Parse(ElementsHubParameterDefinition option, string? text)
    {
        // An empty or whitespace text returns null, so it is left out of the fired parameters
        // rather than sent as an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        text = text.Trim();
        // The type matches case-insensitively, so "Integer" and "INTEGER" parse alike. String
        // falls to the default arm and is returned trimmed. For example, " 2.5 " as Double gives
        // 2.5 and " abc " as Integer gives null.
        return option.Type.ToLowerInvariant() switch
        {
            "boolean" => bool.TryParse(text, out bool value) ? value : null,
            "integer" => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null,
            "double" => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null,
            _ => text
        };
    }

    /// <summary>
    /// The category is compared case-insensitively, so "correction" and "CORRECTION" both file as
    /// corrections.
    /// </summary>
    private static bool IsCorrection(ElementsHubMeasurementTrigger trigger) =>
        string.Equals(trigger.Category, CorrectionCategory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This key is declared alongside the option prefix but does not start with "hub.option.", so
    /// SetStepOptions never removes it.
    /// </summary>
    public const string StepTriggerKey = "hub.trigger";
    public const string StepOptionPrefix = "hub.option.";

    /// <summary>The option values a task's step carries - the prefixed metadata entries with the prefix taken off.</summary>
    public static Dictionary<string, string> StepOptions(IReadOnlyDictionary<string, string?> metadata) =>
        metadata
            .Where(entry => entry.Key.StartsWith(StepOptionPrefix, StringComparison.Ordinal))
            .ToDictionary(entry => entry.Key[StepOptionPrefix.Length..], entry => entry.Value);

    /// <summary>The options a step pins, laid over what the operator saved for the device.</summary>
    public static Dictionary<string, string?> OverSavedOptions(
        IReadOnlyDictionary<string, string> stepOptions, IReadOnlyDictionary<string, string?> saved)
    {
        // This copies the saved options so the caller's dictionary is never changed. A blank step
        // value keeps the saved one, so a step can override an option but never clear it.
        Dictionary<string, string?> options = saved.ToDictionary(entry => entry.Key, entry => entry.Value);
        foreach ((string key, string? value) in stepOptions)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                options[key] = value;
            }
        }

        return options;
    }

    /// <summary>Writes a step's hub options into its metadata, replacing any carried from an earlier edit.</summary>
    public static void SetStepOptions(IDictionary<string, string?> metadata, IReadOnlyDictionary<string, string?> values)
    {
        // The stale keys are collected into a list before any removal, because removing keys while
        // enumerating the live key collection would throw.
        foreach (string stale in metadata.Keys.Where(key => key.StartsWith(StepOptionPrefix, StringComparison.Ordinal)).ToList())
        {
            metadata.Remove(stale);
        }

        foreach ((string key, string? value) in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Only trimmed, non-blank values are written. An option cleared in the editor
                // therefore leaves no entry at all, and StepOptions reads it back as absent rather
                // than as empty.
                metadata[StepOptionPrefix + key] = value.Trim();
            }
        }
    }

    /// <summary>
    /// Whether the tare is holding a session's measurement back - only when the device declares tare
    /// and its last reading shows it untaken. Without a last reading there is nothing to hold on.
    /// </summary>
    public static bool HoldsMeasure(bool declaresTareStatus, [NotNullWhen(true)] ElementsHubTareStatus? status) =>
        declaresTareStatus && status is not null && !status.IsTared;

    /// <summary>Whether the configuration the remote trigger reads the settings from is not yet loaded.</summary>
    public static bool HoldsForConfiguration(bool declaresConfigurationFile, [NotNullWhen(true)] ElementsHubDeviceConfiguration? configuration) =>
        declaresConfigurationFile && configuration is not null && !configuration.IsLoaded;

    /// <summary>The correction a tare is taken with, if the device has one.</summary>
    public static ElementsHubMeasurementTrigger? TareTrigger(IEnumerable<ElementsHubMeasurementTrigger> triggers) =>
        Corrections(triggers).FirstOrDefault(trigger =>
            string.Equals(trigger.Identifier, TareTriggerIdentifier, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The match is case-insensitive, so "Tare" and "TARE" also count.
    /// </summary>
    public const string TareTriggerIdentifier = "tare";
}

/// <summary>Everything a device's page needs to know about its Elements Hub triggers, loaded once per device.</summary>
public sealed class HubTriggerState
{
    public static async Task<HubTriggerState> Load(IElementsHubService hub, ElementsHubDevice device,
        CancellationToken cancellationToken = default)
    {
        // If either hub call throws or is cancelled, Load fails as a whole. Only the configuration
        // read inside RefreshStatus swallows its errors.
        IReadOnlyList<ElementsHubMeasurementTrigger> triggers = await hub.GetMeasurementTriggers(device.Identifier, cancellationToken);
        ElementsHubDeviceClass? deviceClass = (await hub.GetDeviceClasses(cancellationToken))
            .FirstOrDefault(deviceClass => string.Equals(deviceClass.Identifier, device.DeviceClass, StringComparison.OrdinalIgnoreCase));
        // A device whose class is not listed gets no capabilities, so none of the Declares flags
        // are set and nothing holds a measurement.
        IReadOnlyList<string> capabilities = deviceClass?.Capabilities ?? Array.Empty<string>();

        HubTriggerState state = new()
        {
            Triggers = triggers,
            DeclaresTareStatus = capabilities.Contains("tareStatus", StringComparer.OrdinalIgnoreCase),
            DeclaresConfigurationFile = capabilities.Contains("configurationFile", StringComparer.OrdinalIgnoreCase),
            DeclaresLiveImage = capabilities.Contains("liveImage", StringComparer.OrdinalIgnoreCase),
            DeclaresLiveReadout = capabilities.Contains("liveReadout", StringComparer.OrdinalIgnoreCase),
        };
        // The first status read happens here, after the flags are set, because RefreshStatus only
        // reads what the flags declare.
        await state.RefreshStatus(hub, device.Identifier, cancellationToken);
        return state;
    }

    public IReadOnlyList<ElementsHubMeasurementTrigger> Triggers { get; private init; } = Array.Empty<ElementsHubMeasurementTrigger>();

    /// <summary>Whether the device declares tare status - when it does, a measurement waits for a taken tare.</summary>
    public bool DeclaresTareStatus { get; private init; }

    /// <summary>The last reading on the tare, when the device declares it and a reading has been fetched.</summary>
    public ElementsHubTareStatus? TareStatus { get; private set; }

    /// <summary>Whether the device declares a configuration file - when it does, a measurement waits for one to load.</summary>
    public bool DeclaresConfigurationFile { get; private init; }

    /// <summary>The configuration the remote trigger reads its settings from, when the device declares it.</summary>
    public ElementsHubDeviceConfiguration? Configuration { get; private set; }

    /// <summary>Whether the device declares a live image - a session's instrument panel shows one.</summary>
    public bool DeclaresLiveImage { get; private init; }

    /// <summary>Whether the device declares a live readout - a session's instrument panel shows one.</summary>
    public bool DeclaresLiveReadout { get; private init; }

    /// <summary>The correction triggers - fired alongside a measurement, not instead of it.</summary>
    public IReadOnlyList<ElementsHubMeasurementTrigger> Corrections => HubTriggers.Corrections(Triggers);

    /// <summary>Whether a measurement has to wait - for a loaded configuration, or for a taken tare.</summary>
    public bool HoldsMeasure => HoldsForConfiguration || HoldsForTare;

    /// <summary>Whether a fetched configuration is not yet loaded - the remote trigger reads what is.</summary>
    public bool HoldsForConfiguration => HubTriggers.HoldsForConfiguration(DeclaresConfigurationFile, Configuration);

    /// <summary>Whether a fetched tare is not yet taken.</summary>
    public bool HoldsForTare => HubTriggers.HoldsMeasure(DeclaresTareStatus, TareStatus);

    /// <summary>The measurement a device is switched to - the chosen one, or the first one when none is chosen.</summary>
    public ElementsHubMeasurementTrigger? MeasureTrigger(string? chosen = null) => HubTriggers.MeasureTrigger(Triggers, chosen);

    /// <summary>
    /// Tare is looked up only among corrections, so a measurement trigger named "tare" does not
    /// count as one.
    /// </summary>
    public ElementsHubMeasurementTrigger? TareTrigger => HubTriggers.TareTrigger(Triggers);

    /// <summary>
    /// Reads the device's tare status and configuration file - the last reading on each. A configuration
    /// that cannot be read leaves the previous answer standing rather than clearing it.
    /// </summary>
    public async Task RefreshStatus(IElementsHubService hub, string deviceIdentifier, CancellationToken cancellationToken = default)
    {
        if (DeclaresConfigurationFile)
        {
            try
            {
                // Only hub and timeout failures are caught and logged. Any other exception,
                // including cancellation, propagates.
                Configuration = await hub.GetConfiguration(deviceIdentifier, cancellationToken);
            }
            catch (Exception exception) when (exception is ElementsHubException or TimeoutException)
            {
                RLog.Debug(exception, "Configuration of {Device} not readable", deviceIdentifier);
            }
        }

        if (DeclaresTareStatus)
        {
            // This read is not guarded, so a hub failure here propagates even after the
            // configuration was refreshed.
            TareStatus = await hub.GetTareStatus(deviceIdentifier, cancellationToken);
        }
    }
}
