/*
 * Shows one device's calibrations, measurement corrections and instrument configuration, and runs
 * each of them on the instrument through IElementsHubService. The trigger state, calibrations and
 * their statuses are loaded whenever the device identifier changes. Entered values are kept in
 * per-entry dictionaries that the parameter forms receive and the run methods later read. All
 * three run paths share _busy, _runningKey and the message fields, and every button is disabled
 * while _busy is set, so only one run is in flight at a time. After a calibration or correction
 * run, the status is re-read before the outcome is reported through OnExecuted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CorUI.Controls;
using CorUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Components.ElementsHub;

/// <summary>
/// Lists a device's calibrations, measurement corrections and, where the instrument offers one, its
/// configuration file, and runs them on the instrument through the Elements Hub.
///
/// While the instrument still waits for its configuration file, the measurement corrections cannot be run.
///
/// Values entered for a calibration are remembered for the device once the instrument ran it. The outcome
/// of every run, with the values the hub returned, is handed upward.
/// </summary>
public class HubCalibrationList : ComponentBase
{
    /// <summary>The running key that marks the import of the configuration file.</summary>
    private const string ConfigurationKey = "(configuration file)";

    /// <summary>The device whose calibrations to run. Required.</summary>
    [Parameter, EditorRequired] public ElementsHubDevice Device { get; set; } = null!;

    /// <summary>
    /// Disables every action button: configuration import, corrections and calibrations.
    /// </summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// When set, only the calibration or measurement correction with this key is shown.
    /// </summary>
    [Parameter] public string? OnlyKey { get; set; }

    /// <summary>
    /// Raised after every calibration or correction run, on success and on failure. A configuration
    /// import never raises it.
    /// </summary>
    [Parameter] public EventCallback<HubCalibrationOutcome> OnExecuted { get; set; }

    /// <summary>Fired after the status is re-read, with the device to re-read.</summary>
    [Parameter] public EventCallback<ElementsHubDevice> OnStatusChanged { get; set; }

    [Inject] private IElementsHubService ElementsHub { get; set; } = null!;
    [Inject] private HubDeviceActivity HubActivity { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IFilePickerService FilePicker { get; set; } = null!;

    /// <summary>
    /// Entries per calibration identifier, filled lazily by ValuesOf and cleared only when the
    /// device changes, so edits survive re-renders and changes of OnlyKey.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> _values = new();
    /// <summary>
    /// Entries per correction identifier, created empty by CorrectionValuesOf and never filled from
    /// stored values.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> _correctionValues = new();

    /// <summary>
    /// Stays null when the trigger state could not be loaded, which hides the configuration entry
    /// and all corrections.
    /// </summary>
    private HubTriggerState? _triggerState;
    /// <summary>
    /// Identifier of the device whose data is loaded; OnParametersSetAsync compares against it to
    /// skip reloading.
    /// </summary>
    private string? _loadedDeviceId;
    /// <summary>
    /// The OnlyKey value last seen, used to notice when the parent switches the shown entry.
    /// </summary>
    private string? _shownKey;
    private Dictionary<string, ElementsHubCalibrationStatus> _statusByKey = new();
    private IReadOnlyList<ElementsHubCalibration> _calibrations = [];
    private bool _loading;
    private bool _busy;
    /// <summary>
    /// Key of the entry whose button shows a spinner: a calibration or correction identifier, or
    /// ConfigurationKey during an import.
    /// </summary>
    private string? _runningKey;
    private string? _errorMessage;
    private string? _successMessage;
    private IReadOnlyDictionary<string, string> _results = new Dictionary<string, string>();
    /// <summary>
    /// Identifier of the calibration that the entries in _results belong to; null hides all
    /// results.
    /// </summary>
    private string? _resultsKey;

    /// <summary>The calibrations to show, the one offered alone by a channel measurement when given.</summary>
    private IReadOnlyList<ElementsHubCalibration> Shown =>
        OnlyKey is null
            ? _calibrations
            : _calibrations.Where(calibration => calibration.Identifier == OnlyKey).ToList();

    /// <summary>The measurement corrections the standard declares, the one offered alone when given.</summary>
    private IReadOnlyList<ElementsHubMeasurementTrigger> ShownCorrections =>
        _triggerState?.Corrections.Where(correction => OnlyKey is null || correction.Identifier == OnlyKey).ToList()
        ?? [];

    /// <summary>True when the device offers a configuration file and shows it as its own element.</summary>
    private bool ShowsConfiguration => OnlyKey is null && _triggerState is { DeclaresConfigurationFile: true };

    /// <summary>True while the measurement corrections wait for the configuration file to be imported.</summary>
    private bool NeedsConfiguration => _triggerState?.HoldsForConfiguration ?? false;

    /// <summary>The tare state of a measurement correction, or null when it cannot be told.</summary>
    private ElementsHubTareStatus? TareStatusOf(ElementsHubMeasurementTrigger correction) =>
        _triggerState is { DeclaresTareStatus: true } state
        && state.TareTrigger?.Identifier == correction.Identifier
            ? state.TareStatus
            : null;

    /// <summary>
    /// Runs on every parameter set by the parent, so both checks below keep the work to real
    /// changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A new OnlyKey clears the messages and results, so an outcome from one entry is not shown
        // under another.
        if (OnlyKey != _shownKey)
        {
            _shownKey = OnlyKey;
            _errorMessage = null;
            _successMessage = null;
            _resultsKey = null;
        }

        // The same device keeps its loaded lists and its entered values; only a new identifier
        // reloads.
        if (Device.Identifier == _loadedDeviceId)
            return;

        _loadedDeviceId = Device.Identifier;
        _values.Clear();
        _correctionValues.Clear();
        _errorMessage = null;
        _successMessage = null;
        _resultsKey = null;
        // The values are cleared before Load, so ValuesOf later reads the remembered values of the
        // new device.
        await Load();
    }

    private async Task Load()
    {
        // While set, the render shows only a spinner instead of the lists.
        _loading = true;

        try
        {
            // A failure here is only logged, and the calibrations below still load; the view then
            // lacks the configuration entry and the corrections.
            _triggerState = await HubTriggerState.Load(ElementsHub, Device);
        }
        catch (Exception exception)
        {
            _triggerState = null;
            RLog.Debug(exception, "Triggers of {Device} not available", Device.Identifier);
        }

        try
        {
            _calibrations = await ElementsHub.GetCalibrations(Device.Identifier);
            // Status is loaded in the same try, so a failed status read also empties the
            // calibration list and shows the error.
            await LoadStatus();
        }
        catch (Exception exception)
        {
            _calibrations = [];
            _errorMessage = exception.Describe(L).Text;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Replaces the whole status map, so keys that are no longer reported fall back to "Not
    /// calibrated".
    /// </summary>
    private async Task LoadStatus()
    {
        var statuses = await ElementsHub.GetCalibrationStatus(Device.Identifier);
        // Grouping keeps the first status per key, so duplicate keys cannot make ToDictionary
        // throw. Two statuses for key "x" leave only the first.
        _statusByKey = statuses.GroupBy(status => status.CalibrationKey).ToDictionary(group => group.Key, group => group.First());
    }

    /// <summary>The entries of one calibration: the values remembered for the device, parsed by their definitions.</summary>
    private Dictionary<string, object?> ValuesOf(ElementsHubCalibration calibration)
    {
        // The dictionary is built once per identifier. The same instance goes to HubParameterForm
        // as Values and is read again by Execute, so its contents at run time are what gets sent.
        if (!_values.TryGetValue(calibration.Identifier, out var entries))
        {
            var remembered = ElementsHub.GetCalibrationParameters(Device, calibration.Identifier);
            // Keeps only keys that are both declared and remembered, and drops values that Parse
            // returns as null. For remembered {a, b, c}, definitions a and b, and b parsing to
            // null, the result is {a}.
            entries = calibration.Parameters
                .Where(definition => remembered.ContainsKey(definition.Key))
                .Select(definition => (definition.Key, value: ElementsHubValues.Parse(definition, remembered[definition.Key])))
                .Where(entry => entry.value is not null)
                .ToDictionary(entry => entry.Key, entry => entry!.value);
            _values[calibration.Identifier] = entries;
        }

        return entries;
    }

    /// <summary>
    /// Runs one calibration and reports its outcome. Order matters: run, re-read status, remember
    /// values, publish results, then notify the parent.
    /// </summary>
    private async Task Execute(ElementsHubCalibration calibration)
    {
        // The device is captured so every later step and the outcome refer to the device the run
        // began on, even if the parameter changes during an await.
        var device = Device;
        _busy = true;
        _runningKey = calibration.Identifier;
        // The activity scope lasts until the method ends, so it also covers the status re-read and
        // the OnExecuted callback.
        using var activity = HubActivity.Begin(device.Identifier, HubActivityKind.Calibrating);
        _errorMessage = null;
        _successMessage = null;
        _resultsKey = null;
        // Renders immediately so the spinner and the disabled buttons appear before the hub call
        // is awaited.
        StateHasChanged();

        // A null-free copy, so the values that are sent, remembered and reported are the same
        // snapshot.
        Dictionary<string, object?> entries = ValuesOf(calibration)
            .Where(entry => entry.Value is not null)
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        // Text forms of the entries, used both for storage on the device and for the reported
        // outcome.
        Dictionary<string, string> recorded = entries.ToDictionary(entry => entry.Key, entry => ElementsHubValues.Text(entry.Value));

        ElementsHubError? error = null;
        string? hubMessage = null;
        IReadOnlyDictionary<string, string> results = new Dictionary<string, string>();
        // Starts true, so a successful call counts as run; the catch sets it from the exception.
        var instrumentRan = true;

        try
        {
            // With no entries the hub receives null rather than an empty list.
            var parameters = entries.Count == 0
                ? null
                : entries.Select(entry => new ElementsHubParameter(entry.Key, entry.Value)).ToList();

            results = await ElementsHub.ExecuteCalibration(device.Identifier, calibration.Identifier, parameters);
            _successMessage = L["Calibration executed"];
        }
        catch (Exception exception)
        {
            error = exception.Describe(L);
            // Prefers the hub's own message and otherwise uses the exception message, so the
            // outcome always carries some text.
            hubMessage = (exception as ElementsHubException)?.HubMessage ?? exception.Message;
            // On failure the hub's details become the results, so they are still shown and
            // reported. Without details, the empty dictionary is kept.
            results = (exception as ElementsHubException)?.Details ?? results;
            _errorMessage = error.Text;
            // Counts as run only for an ElementsHubException that has a status code other than
            // 400. A 500 keeps the entered values; a 400, a missing status code or any other
            // exception discards them.
            instrumentRan = exception is ElementsHubException { StatusCode: { } statusCode }
                && statusCode != HttpStatusCode.BadRequest;
        }
        finally
        {
            // Cleared before the status re-read, so a slow or failing status call does not keep
            // the buttons locked.
            _busy = false;
            _runningKey = null;
        }

        try
        {
            // Refreshes the validity shown for the calibration that just ran.
            await LoadStatus();
        }
        catch (Exception)
        {
            // A status that could not be re-read must not mask the outcome of the calibration.
        }

        // Values are remembered only when the instrument is taken to have run and something was
        // entered.
        if (instrumentRan && recorded.Count > 0)
            ElementsHub.SetCalibrationParameters(device, calibration.Identifier, recorded);

        // Results appear only under this calibration and only when the hub returned any.
        _resultsKey = results.Count > 0 ? calibration.Identifier : null;
        _results = results;

        // The outcome carries the recorded texts and a local DateTime.Now timestamp.
        await OnExecuted.InvokeAsync(new HubCalibrationOutcome(
            device, calibration, error is null, error?.Code, hubMessage, recorded, DateTime.Now, results));
    }

    /// <summary>
    /// Correction entries start empty per correction and last until the device changes.
    /// </summary>
    private Dictionary<string, object?> CorrectionValuesOf(ElementsHubMeasurementTrigger correction)
    {
        if (!_correctionValues.TryGetValue(correction.Identifier, out var entries))
        {
            entries = new Dictionary<string, object?>();
            _correctionValues[correction.Identifier] = entries;
        }

        return entries;
    }

    /// <summary>
    /// Runs a measurement correction the standard declares. Its values are not remembered for the device
    /// and no results are handed back.
    /// </summary>
    private async Task ExecuteCorrection(ElementsHubMeasurementTrigger correction)
    {
        // Captured for the same reason as in Execute: the refresh, the notification and the
        // outcome all use the device the run began on.
        var device = Device;
        _busy = true;
        _runningKey = correction.Identifier;
        _errorMessage = null;
        _successMessage = null;
        _resultsKey = null;
        StateHasChanged();

        Dictionary<string, object?> entries = CorrectionValuesOf(correction)
            .Where(entry => entry.Value is not null)
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        Dictionary<string, string> recorded = entries.ToDictionary(entry => entry.Key, entry => ElementsHubValues.Text(entry.Value));

        ElementsHubError? error = null;
        string? hubMessage = null;

        // Unlike Execute, the activity scope covers only the hub call and not the refresh or the
        // callbacks.
        using (HubActivity.Begin(device.Identifier, HubActivityKind.Correcting))
        {
            try
            {
                var parameters = entries.Count == 0
                    ? null
                    : entries.Select(entry => new ElementsHubParameter(entry.Key, entry.Value)).ToList();

                // No result dictionary is read from this call, so the outcome below reports empty
                // results.
                await ElementsHub.TriggerMeasurement(device.Identifier, correction.Identifier, parameters);
                _successMessage = L["Calibration executed"];
            }
            catch (Exception exception)
            {
                error = exception.Describe(L);
                hubMessage = (exception as ElementsHubException)?.HubMessage ?? exception.Message;
                _errorMessage = error.Text;
            }
            finally
            {
                _busy = false;
                _runningKey = null;
            }
        }

        // Failures inside RefreshStatus are only logged, so the parent is notified in every case.
        await RefreshStatus(device);
        await OnStatusChanged.InvokeAsync(device);

        // Wraps the correction as a calibration without a description, so OnExecuted receives the
        // same outcome type as for calibrations.
        var calibration = new ElementsHubCalibration(correction.Identifier, correction.Title, null, correction.Parameters);
        await OnExecuted.InvokeAsync(new HubCalibrationOutcome(
            device, calibration, error is null, error?.Code, hubMessage, recorded, DateTime.Now, new Dictionary<string, string>()));
    }

    /// <summary>
    /// Imports the instrument's own configuration file, chosen by the user, through the hub.
    /// </summary>
    private async Task ImportConfiguration()
    {
        // FirstOrDefault takes the first chosen path and yields null when the picker returns none.
        var path = (await FilePicker.PickFilesAsync(new FilePickerOptions
        {
            Title = L["Import configuration file..."],
            Filter = $"{L["Configuration file"]}|*.json",
        })).FirstOrDefault();

        // Cancelling the picker leaves the state untouched and skips the refresh.
        if (path is null)
            return;

        var device = Device;
        _busy = true;
        _runningKey = ConfigurationKey;
        _errorMessage = null;
        _successMessage = null;
        _resultsKey = null;
        StateHasChanged();

        try
        {
            // The file is read inside the try, so read failures land in the IO catch below.
            var configuration = await File.ReadAllTextAsync(path);
            // Content that is not a JSON object is never sent to the hub.
            if (!ElementsHubDeviceConfiguration.IsJsonObject(configuration))
            {
                _errorMessage = L["The file is not a configuration file."];
                // This return still runs the finally, but it skips the status refresh and the
                // OnStatusChanged notification below.
                return;
            }

            // The Calibrating activity is held only for the upload itself.
            using (HubActivity.Begin(device.Identifier, HubActivityKind.Calibrating))
                await ElementsHub.ImportConfiguration(device.Identifier, configuration);
            _successMessage = L["Configuration imported"];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // File-system errors show their own message without going through Describe.
            _errorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            _errorMessage = exception.Describe(L).Text;
        }
        finally
        {
            _busy = false;
            _runningKey = null;
        }

        // Reached after a successful import or after a caught error, but not after the content
        // check fails.
        await RefreshStatus(device);
        await OnStatusChanged.InvokeAsync(device);
    }

    /// <summary>
    /// Re-reads the status the trigger state holds, such as the corrections' tare status and the
    /// configuration the instrument holds.
    /// </summary>
    private async Task RefreshStatus(ElementsHubDevice device)
    {
        // Without a trigger state there is no tare or configuration status to refresh.
        if (_triggerState is null)
            return;

        try
        {
            // Updates the trigger state in place, so TareStatusOf and the configuration entry show
            // the new state on the next render.
            await _triggerState.RefreshStatus(ElementsHub, device.Identifier);
        }
        catch (Exception exception)
        {
            RLog.Debug(exception, "Status of {Device} not available", device.Identifier);
        }
    }

    /// <summary>
    /// Maps the hub's status strings to CSS classes; null or any unknown string gives "none".
    /// </summary>
    private static string StatusClass(string? status) => status switch
    {
        "calibrationValid" => "valid",
        "calibrationRecommended" => "recommended",
        "calibrationOverdue" => "overdue",
        _ => "none"
    };

    /// <summary>
    /// Localized counterpart of StatusClass with the same cases; null or unknown gives "Not
    /// calibrated".
    /// </summary>
    private string StatusText(string? status) => status switch
    {
        "calibrationValid" => L["Valid"],
        "calibrationRecommended" => L["Recommended"],
        "calibrationOverdue" => L["Overdue"],
        _ => L["Not calibrated"]
    };

    /// <summary>
    /// Renders either a spinner, an empty notice, or the configuration entry, then the corrections,
    /// then the calibrations. Error and success messages follow in every case. The sequence numbers
    /// are fixed per branch, as the render tree diff needs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calibrations");

        if (_loading)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "centered");
            builder.OpenComponent<Spinner>(4);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Shown.Count == 0 && ShownCorrections.Count == 0 && !ShowsConfiguration)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "muted");
            // With OnlyKey set, the notice names the key the device does not offer.
            builder.AddContent(7, (OnlyKey is null
                ? L["No calibrations available"]
                : L["The device does not offer the calibration \"{0}\".", OnlyKey]).Value);
            builder.CloseElement();
        }
        else
        {
            if (ShowsConfiguration)
            {
                // Cannot be null here because ShowsConfiguration requires a trigger state.
                var configuration = _triggerState!.Configuration;

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "calibration configuration");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "calibration-header");
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "title");
                builder.AddContent(16, L["Instrument configuration"].Value);
                builder.CloseElement();
                if (configuration is not null)
                {
                    builder.OpenElement(17, "span");
                    // Reuses the calibration status classes: loaded shows as valid and not loaded
                    // as overdue.
                    builder.AddAttribute(18, "class", "status " + (configuration.IsLoaded ? "valid" : "overdue"));
                    builder.AddContent(19, (configuration.IsLoaded ? L["Configured"] : L["Not configured"]).Value);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (configuration?.ImportedAt is { } importedAt)
                {
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "muted small");
                    builder.AddContent(22, L["Imported {0}", importedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)].Value);
                    builder.CloseElement();
                }

                // Dark value and ASTM point count are shown only for a loaded configuration that
                // reports them.
                if (configuration is { IsLoaded: true, DarkValue: { } darkValue })
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "muted small");
                    builder.AddContent(25, L["Dark value: {0}", darkValue.ToString("0.###", CultureInfo.CurrentCulture)].Value);
                    builder.CloseElement();
                }

                if (configuration is { IsLoaded: true, AstmPointCount: { } pointCount })
                {
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "muted small");
                    builder.AddContent(28, L["ASTM correction points: {0}", pointCount].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "calibration-actions");
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "primary small");
                // The import button ignores NeedsConfiguration, because the import is what lifts
                // that hold.
                builder.AddAttribute(33, "disabled", _busy || Disabled);
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportConfiguration));
                if (_runningKey == ConfigurationKey)
                {
                    builder.OpenComponent<Spinner>(35);
                    builder.AddComponentParameter(36, "Size", Spinner.SpinnerSize.Small);
                    builder.CloseComponent();
                    builder.AddContent(37, L["Importing..."].Value);
                }
                else
                {
                    builder.AddContent(38, L["Import configuration file..."].Value);
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Corrections come before calibrations and are filtered by OnlyKey in
            // ShownCorrections.
            foreach (var correction in ShownCorrections)
            {
                // Only the correction that is the declared tare trigger gets a tare status; every
                // other correction gets null and shows no badge.
                var tare = TareStatusOf(correction);

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "calibration correction");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "calibration-header");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "title");
                builder.AddContent(46, correction.Title);
                builder.CloseElement();
                if (tare is not null)
                {
                    builder.OpenElement(47, "span");
                    // Not tared shows as overdue, tared but old as recommended, and otherwise as
                    // valid.
                    builder.AddAttribute(48, "class", "status " + (!tare.IsTared ? "overdue" : tare.IsOld ? "recommended" : "valid"));
                    builder.AddContent(49, (!tare.IsTared ? L["Not tared"] : tare.IsOld ? L["Tare is old"] : L["Tared"]).Value);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (tare?.TaredAt is { } taredAt)
                {
                    builder.OpenElement(50, "span");
                    builder.AddAttribute(51, "class", "muted small");
                    builder.AddContent(52, L["Tared {0}", taredAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)].Value);
                    builder.CloseElement();
                }

                // The retare hint appears only when a tare exists and is old.
                if (tare is { IsTared: true, IsOld: true })
                {
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "muted small");
                    builder.AddContent(55, L["Tare again with a clear light path."].Value);
                    builder.CloseElement();
                }

                if (correction.Parameters.Count > 0)
                {
                    builder.OpenComponent<HubParameterForm>(56);
                    builder.AddComponentParameter(57, "Definitions", correction.Parameters);
                    // Passes the same dictionary that ExecuteCorrection reads, so values entered
                    // in the form are the ones sent.
                    builder.AddComponentParameter(58, "Values", CorrectionValuesOf(correction));
                    builder.CloseComponent();
                }

                // The hint and the disabled button below both follow NeedsConfiguration, so a
                // correction cannot be started before the import.
                if (NeedsConfiguration)
                {
                    builder.OpenElement(59, "span");
                    builder.AddAttribute(60, "class", "muted small");
                    builder.AddContent(61, L["Import the configuration file first."].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "calibration-actions");
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "primary small");
                builder.AddAttribute(66, "disabled", _busy || Disabled || NeedsConfiguration);
                // The lambda captures this iteration's correction, so each button runs its own
                // entry.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteCorrection(correction)));
                if (_runningKey == correction.Identifier)
                {
                    builder.OpenComponent<Spinner>(68);
                    builder.AddComponentParameter(69, "Size", Spinner.SpinnerSize.Small);
                    builder.CloseComponent();
                    builder.AddContent(70, L["Calibrating..."].Value);
                }
                else
                {
                    builder.AddContent(71, correction.Title);
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Each calibration looks up its status by identifier; a missing status gives null,
            // which shows as "Not calibrated".
            foreach (var calibration in Shown)
            {
                var status = _statusByKey.GetValueOrDefault(calibration.Identifier);

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "calibration");

                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "calibration-header");
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "title");
                builder.AddContent(86, calibration.Title);
                builder.CloseElement();
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "status " + StatusClass(status?.Status));
                builder.AddContent(89, StatusText(status?.Status));
                builder.CloseElement();
                builder.CloseElement();

                if (status?.LastCalibrationTime is { } lastCalibration)
                {
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "muted small");
                    // Uses the offset's local time with the current culture's short date and time
                    // pattern.
                    builder.AddContent(92, L["Last calibration: {0}", lastCalibration.LocalDateTime.ToString("g")].Value);
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(calibration.Description))
                {
                    builder.OpenElement(93, "span");
                    builder.AddAttribute(94, "class", "muted small");
                    builder.AddContent(95, calibration.Description);
                    builder.CloseElement();
                }

                if (calibration.Parameters.Count > 0)
                {
                    builder.OpenComponent<HubParameterForm>(96);
                    builder.AddComponentParameter(97, "Definitions", calibration.Parameters);
                    // The form edits the cached dictionary that Execute later reads, seeded with
                    // the values remembered for the device.
                    builder.AddComponentParameter(98, "Values", ValuesOf(calibration));
                    builder.CloseComponent();
                }

                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "calibration-actions");
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "class", "primary small");
                builder.AddAttribute(103, "disabled", _busy || Disabled);
                // The lambda captures this iteration's calibration, so each button runs its own
                // entry.
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Execute(calibration)));
                if (_runningKey == calibration.Identifier)
                {
                    builder.OpenComponent<Spinner>(105);
                    builder.AddComponentParameter(106, "Size", Spinner.SpinnerSize.Small);
                    builder.CloseComponent();
                    builder.AddContent(107, L["Calibrating..."].Value);
                }
                else
                {
                    builder.AddContent(108, L["Calibrate"].Value);
                }
                builder.CloseElement();
                builder.CloseElement();

                // Results are shown only under the calibration whose run produced them.
                if (_resultsKey == calibration.Identifier)
                {
                    builder.OpenElement(109, "dl");
                    builder.AddAttribute(110, "class", "calibration-results");
                    // Each result is rendered as a name and value pair in the definition list.
                    foreach (var (name, value) in _results)
                    {
                        builder.OpenElement(111, "dt");
                        builder.AddContent(112, name);
                        builder.CloseElement();
                        builder.OpenElement(113, "dd");
                        builder.AddContent(114, value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        // The messages are rendered outside the branches, so a load error still shows below the
        // empty notice.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(120, "p");
            builder.AddAttribute(121, "class", "error-text");
            builder.AddContent(122, _errorMessage);
            builder.CloseElement();
        }

        // A success message stays until the next run, a change of OnlyKey, or a device change
        // clears it.
        if (!string.IsNullOrEmpty(_successMessage))
        {
            builder.OpenElement(123, "p");
            builder.AddAttribute(124, "class", "success-text");
            builder.AddContent(125, _successMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
