using System.Collections.Concurrent;
using System.Globalization;
using CorUI.Controls;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.InlineMonitor;
using Zalralix.Services;
using Zalralix.Services.InlineMonitor;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.SeltaVex.Logger;
using Schema;

namespace Zalralix.Pages;

/// <summary>
/// An window that measures continuously on an Elements Hub device and shows the values against their limits.
/// Every reading goes into a table of its own, which is also the place to open while the window is closed.
/// </summary>
public class InlineMonitor : ZalralixWindow, IDisposable
{
    /// <summary>
    /// Instead of an update for every reading.
    /// </summary>
    private static readonly TimeSpan RenderInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Bars of the histogram next to every tile.
    /// </summary>
    private const int HistogramBins = 24;

    /// <summary>
    /// Scope of the styles of this window.
    /// </summary>
    private const string CssScope = "b-xzbdp6mkzr";

    /// <summary>
    /// What comes with the images of a run.
    /// </summary>
    private static readonly IReadOnlyList<string> ImageModes = ["none", "everyNth", "all"];

    /// <summary>
    /// Connected devices to start a run on.
    /// </summary>
    private List<ElementsHubDevice> _devices = [];

    /// <summary>
    /// Saved presets, of every device class.
    /// </summary>
    private List<InlineMonitorPreset> _presets = [];

    /// <summary>
    /// Name of the batch the run is recorded for.
    /// </summary>
    private string _batch = "";

    /// <summary>
    /// Column of the metric in the measurement, lower first.
    /// </summary>
    private readonly Dictionary<string, int> _columnOrder = new(StringComparer.Ordinal);

    /// <summary>
    /// The recorded runs, the table in front of the wizard only.
    /// </summary>
    private List<MeasurementBundle> _recordedTables = [];

    /// <summary>
    /// Runs of this window that are over, kept to return to one.
    /// </summary>
    private readonly List<InlineRunSession> _endedSessions = [];

    /// <summary>
    /// Keys of the values, stable, in the order of the preset.
    /// </summary>
    private List<string> _keys = [];

    /// <summary>
    /// Snapshot of a value at the time of the last redraw.
    /// </summary>
    private Dictionary<string, InlineValueSnapshot> _snapshots = new();

    /// <summary>
    /// The histograms cover the whole run or only the trend shown next to them.
    /// </summary>
    private bool _wholeRun = true;

    /// <summary>
    /// Notices of the last calls.
    /// </summary>
    private readonly List<Toast> _toasts = [];

    /// <summary>
    /// Metric a device reads, for the names of the values.
    /// </summary>
    private readonly Dictionary<string, Schema.Metric> _metrics = new();

    /// <summary>
    /// Measurement profiles of the selected device, the methods it measures with.
    /// </summary>
    private List<ElementsHubMeasurementProfile> _profiles = [];

    /// <summary>
    /// Copy of the injected Hub taken at the start of initialisation; RenderContent checks its
    /// IsAvailable to choose between the setup wizard and the message that runs cannot be offered.
    /// </summary>
    private IHubRunService _hub;
    /// <summary>
    /// Selected device. It is null when none is connected or none matches DeviceIdentifier;
    /// SelectDevice, ShowSession, NewRun and OnDevicesChanged replace it.
    /// </summary>
    private ElementsHubDevice _device;
    /// <summary>
    /// Preset being edited in the wizard. It is a record, so every setter below replaces it with a
    /// `with` copy rather than changing it in place; StartRun saves a cleaned copy before starting.
    /// </summary>
    private InlineMonitorPreset _draft;
    /// <summary>
    /// Error text shown under the draft; SelectDevice, SelectPreset and StartRun clear it before
    /// they act.
    /// </summary>
    private string _error;
    /// <summary>
    /// True while a start or stop call is in progress; StartRun returns early on it, and the start
    /// and stop buttons are rendered disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Run the window shows, null while the wizard is shown; only this session has the window's
    /// handlers attached.
    /// </summary>
    private InlineRunSession _session;
    /// <summary>
    /// Set only while a recorded table is under review; when it is set, preset and limit changes go
    /// to the table instead of the recorder.
    /// </summary>
    private InlineTableReview _table;
    /// <summary>
    /// Set when the table of BundleId could not be opened; RenderContent checks it before every
    /// other state.
    /// </summary>
    private bool _tableMissing;

    /// <summary>
    /// Checked after each await in the start-up methods so that a window closed meanwhile neither
    /// shows a session nor registers itself again.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set by ToggleFullScreen so that ConfirmClose lets the old window close without asking about
    /// the run.
    /// </summary>
    private bool _switchingWindow;
    /// <summary>
    /// 0 or 1, changed only through Interlocked in OnSessionChanged; 1 means a redraw is already
    /// scheduled.
    /// </summary>
    private int _renderPending;
    /// <summary>
    /// Key under which this instance sits in OpenWindows, or null when it is not registered.
    /// </summary>
    private string _registeredFor;
    /// <summary>
    /// UI culture at start-up, put back in ConfirmClose before the close dialogs are shown.
    /// </summary>
    private CultureInfo _culture;
    /// <summary>
    /// The _wholeRun value the snapshots were last built with; OnAfterRender compares the two to
    /// notice the toolbar switch.
    /// </summary>
    private bool _lastWholeRun = true;

    /// <summary>
    /// Device the window measures on.
    /// </summary>
    [Parameter]
    public string DeviceIdentifier { get; set; }

    /// <summary>
    /// Full-screen layout of this window; it picks the CSS class and toolbar icon, and
    /// ToggleFullScreen opens the opposite mode.
    /// </summary>
    [Parameter]
    public bool FullScreenMode { get; set; }

    /// <summary>
    /// Source of IsAvailable, which decides whether live runs are offered at all.
    /// </summary>
    [Inject]
    private IHubRunService Hub { get; set; }

    /// <summary>
    /// Used only to open a recorded table through InlineTableReview.Open.
    /// </summary>
    [Inject]
    private IComparisonService Comparisons { get; set; }

    /// <summary>
    /// Service owning the runs.
    /// </summary>
    [Inject]
    private InlineRunRecorder Recorder { get; set; }

    /// <summary>
    /// Browse of a recorded table, has no run of this device behind it.
    /// </summary>
    [Parameter]
    public string BundleId { get; set; }

    /// <summary>
    /// Persisted presets; every save or delete below is followed by GetPresets, so _presets mirrors
    /// the store.
    /// </summary>
    [Inject]
    private IInlineMonitorStore Store { get; set; }

    /// <summary>
    /// Connected devices, their change event and their measurement profiles.
    /// </summary>
    [Inject]
    private IElementsHubService ElementsHub { get; set; }

    /// <summary>
    /// Recorded bundles for the wizard list, reading a table, and the full table window.
    /// </summary>
    [Inject]
    private IMeasurementService Measurements { get; set; }

    /// <summary>
    /// Built-in and own schemas, which LoadMetricNames reads for value names, units and decimals.
    /// </summary>
    [Inject]
    private ISchemaService Schemas { get; set; }

    /// <summary>
    /// Confirm dialogs for deleting a preset and closing during a run.
    /// </summary>
    [Inject]
    private IAlertService AlertService { get; set; }

    /// <summary>
    /// Installs the close guard, closes the window, and supplies the window id used to bring it
    /// forward.
    /// </summary>
    [Inject]
    private IWindowContext WindowContext { get; set; }

    /// <summary>
    /// Brings a window forward, but only when it also implements IWindowVisibilityController.
    /// </summary>
    [Inject]
    private IWindowService WindowService { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; }

    /// <summary>
    /// Preset the selected run measures with.
    /// </summary>
    private InlineMonitorPreset Preset => _session?.Preset;

    /// <summary>
    /// Presets of the selected device, only the device class comes into it.
    /// </summary>
    private List<InlineMonitorPreset> DevicePresets => _device == null
        ? []
        : [.. _presets.Where(preset => JobDevices.SameClass(preset.DeviceClass, _device.DeviceClass))];

    /// <summary>
    /// Columns of the value grid, so that it fills the width.
    /// </summary>
    private int Columns => _keys.Count switch { <= 3 => Math.Max(1, _keys.Count), 4 => 2, <= 6 => 3, _ => 4 };

    /// <summary>
    /// Default size of the window when it is opened.
    /// </summary>
    public override int Width { get; set; } = 1280;

    public override int Height { get; set; } = 820;

    public int MinWidth { get; set; } = 560;

    public int MinHeight { get; set; } = 420;

    /// <summary>
    /// Opens the inline monitor window, or brings the one already open for the device to the front.
    /// Every device has its own window, so as many runs can go on as devices are connected.
    /// </summary>
    public static async Task OpenFor(string deviceIdentifier, bool fullScreen = false, string bundleId = null)
    {
        // The lookup key is the device identifier ("" when none is given), or "table:" plus the
        // bundle id for a table. For example, OpenFor("dev-1") while a window is registered under
        // "dev-1" only calls that window's delegate. Full-screen requests skip the lookup, so they
        // always open a new window.
        if (!fullScreen && OpenWindows.TryGetValue(bundleId is null ? deviceIdentifier ?? "" : TableKey(bundleId), out var bring))
        {
            // The delegate stored by Register, which brings the existing window to the front.
            await bring();
            return;
        }
        // The parameters are set before the new window renders; IsFullScreen puts the window
        // itself into full screen, while FullScreenMode keeps the choice for the layout and the
        // toggle.
        await CorUI.CorWindow.Open<InlineMonitor>(window =>
        {
            window.DeviceIdentifier = deviceIdentifier;
            window.BundleId = bundleId;
            window.FullScreenMode = fullScreen;
            window.IsFullScreen = fullScreen;
        });
    }

    /// <summary>
    /// A recorded table, which does not have to have a run behind it.
    /// </summary>
    public static Task OpenForTable(string bundleId)
        => OpenFor(null, false, bundleId);

    /// <summary>
    /// Windows that are open for a table, so that a second click brings the one already there to the front.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<Task>> OpenWindows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The prefix keeps table keys apart from device identifiers in the shared map, for example
    /// bundle "b7" becomes "table:b7".
    /// </summary>
    private static string TableKey(string bundleId) => "table:" + bundleId;

    /// <summary>
    /// The order matters: the close guard is installed before any await, metric names load before
    /// tiles need them, event handlers are attached before the session is chosen, and Register runs
    /// last so it sees the final device.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _hub = Hub;
        // Captured now, on the renderer, so ConfirmClose can restore it later.
        _culture = CultureInfo.CurrentUICulture;
        Title = L["Inline monitor"];

        WindowContext.SetCloseGuard(ConfirmClose);

        // Table review skips the device list and the recorder wiring; ShowTable subscribes to
        // SessionsChanged itself when it joins a run.
        if (BundleId != null)
        {
            await LoadMetricNames();
            await ShowTable(BundleId);
            return;
        }

        // Without the hub, _session stays null, and RenderContent shows the message that the hub
        // is needed.
        if (!Hub.IsAvailable)
        {
            return;
        }

        await LoadMetricNames();
        // The window may have been closed while the names loaded; returning here keeps it from
        // attaching handlers it would never remove.
        if (_disposed)
        {
            return;
        }

        // Not awaited; the method redraws by itself once the list arrives, and the rest of
        // initialisation does not wait for it.
        LoadRecordedTables();

        ElementsHub.ConnectedDevicesChanged += OnDevicesChanged;
        // The recorder is a service of its own, its runs go on while this window is closed.
        Recorder.SessionsChanged += OnSessionsChanged;
        // Started without awaiting and without a cancellation token; initialisation goes on while
        // the recorder resumes.
        _ = Recorder.Resume(CancellationToken.None);

        var presets = await Store.GetPresets();
        _presets = [.. presets];
        if (_disposed)
        {
            return;
        }

        _devices = [.. ElementsHub.ConnectedDevices];
        // Devices match case-insensitively. A window opened for a device that is not connected
        // keeps _device null instead of taking another one; only a window opened without a device
        // falls back to PreferredDevice.
        _device = _devices.FirstOrDefault(device => string.Equals(device.Identifier, DeviceIdentifier, StringComparison.OrdinalIgnoreCase))
                  ?? (DeviceIdentifier == null ? PreferredDevice() : null);

        // A window for a device joins that device's active run; a window without a device joins
        // the first active run of any device.
        var active = DeviceIdentifier != null
            ? Recorder.ActiveSessionFor(DeviceIdentifier)
            : Recorder.Sessions.FirstOrDefault(session => session.IsActive);
        if (active != null)
            ShowSession(active);
        else
            SelectDevice(_device);
        // With no argument, Register uses _device's identifier, then DeviceIdentifier, then "".
        // ShowSession or SelectDevice may already have registered the same key, in which case this
        // call does nothing.
        Register();
    }

    /// <summary>
    /// The names of the values, so that the tiles show them.
    /// </summary>
    private async Task LoadMetricNames()
    {
        try
        {
            // Built-in schemas come first. TryAdd keeps the first metric it meets for an id, so a
            // built-in metric wins over an own schema that reuses the id.
            var builtIn = await Schemas.GetBuiltInSchemas();
            var own = await Schemas.GetAllSchemas();
            foreach (var schema in builtIn.Concat(own))
            {
                // Schemas without a metric list and metrics without an id are skipped.
                foreach (var metric in schema.Metrics ?? [])
                {
                    if (metric?.MetricId != null)
                    {
                        _metrics.TryAdd(metric.MetricId, metric);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only a warning is logged; the tiles then fall back to device names or raw keys in
            // ValueInfo.
            RLog.Warning("Inline monitor: metric names could not be loaded: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// A recorded table, from the wizard or its own window.
    /// The run goes on if it is still active, otherwise the table is read.
    /// </summary>
    private async Task ShowTable(string bundleId)
    {
        if (_disposed)
        {
            return;
        }
        // The run itself is owned by its service, so a run on track is reused.
        var active = Recorder.Sessions.FirstOrDefault(session => session.IsActive && session.Record.BundleId == bundleId);
        if (active != null)
        {
            Recorder.SessionsChanged += OnSessionsChanged;
            ShowSession(active);
            return;
        }
        try
        {
            // If the window was disposed during the await, Dispose has already run and will not
            // see this table, so it is disposed here.
            var table = await InlineTableReview.Open(Measurements, Comparisons, Store, bundleId);
            if (_disposed)
            {
                table?.Dispose();
                return;
            }

            _table = table;
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Inline monitor: table {Table} could not be opened", bundleId);
        }
        // Both a null result and an exception end here. The window still registers under the table
        // key, so a second click brings this window forward with its message instead of opening
        // another.
        if (_table is null)
        {
            _tableMissing = true;
            Register(TableKey(bundleId));
            return;
        }
        // Every value can be hidden, also one the preset does not show.
        foreach (var metric in _table.Metrics)
        {
            if (metric.MetricId != null)
            {
                _metrics.TryAdd(metric.MetricId, metric);
                // Each metric gets its position in the table, first occurrence winning; for
                // metrics A, B, C this gives 0, 1, 2. Refresh sorts by it when the preset names no
                // values.
                _columnOrder.TryAdd(metric.MetricId, _columnOrder.Count);
            }
        }
        // _table is set before ShowSession, so the title uses the bundle name and later edits go
        // to the table.
        ShowSession(_table.Session);
    }

    /// <summary>
    /// The recorded tables, the wizard shows them to go back on.
    /// </summary>
    private async Task LoadRecordedTables()
    {
        try
        {
            var bundles = await Measurements.GetMeasurementBundles();
            // Only bundles managed by the inline monitor, most recently accessed first, at most
            // eight of them.
            _recordedTables = bundles
                .Where(bundle => bundle.ManagedBy is "Inline monitor")
                .OrderByDescending(bundle => bundle.LastAccessed)
                .Take(8)
                .ToList();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            RLog.Warning("Inline monitor: the recorded tables could not be listed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Recorded tables that are not already behind one of the runs.
    /// </summary>
    private IEnumerable<MeasurementBundle> OtherRecordedTables => _recordedTables.Where(bundle => Recorder.Sessions.All(session => session.Record.BundleId != bundle.Identifier) && _endedSessions.All(session => session.Record.BundleId != bundle.Identifier));

    /// <summary>
    /// Every recorded table can be opened for review, also ones recorded while the application has been closed.
    /// </summary>
    private static Task ShowRecordedTable(MeasurementBundle bundle)
        => bundle.Identifier == null ? Task.CompletedTask : OpenForTable(bundle.Identifier);

    /// <summary>
    /// A preset of the run, into the run itself and the saved one once it is settled.
    /// </summary>
    private async Task ApplyPreset(InlineMonitorPreset preset)
    {
        // Both branches need a shown run, because the new preset is always derived from
        // _session.Preset.
        if (_session == null)
        {
            return;
        }
        // In table review the change goes to the table object, and the saved presets are not
        // reloaded.
        if (_table is not null)
        {
            await _table.ChangePreset(preset);
        }
        else
        {
            // For a live run the recorder changes the run, then _presets is reloaded so the wizard
            // lists the stored version.
            await Recorder.ChangePreset(preset, _session);
            var presets = await Store.GetPresets();
            _presets = [.. presets];
        }
        // Rebuilds keys and snapshots so a hidden or shown value takes effect at once. The event
        // callback that led here redraws afterwards.
        Refresh();
    }

    /// <summary>
    /// A device that is not measuring wins, then one with a preset of its class.
    /// </summary>
    private ElementsHubDevice PreferredDevice()
        => _devices
               .OrderBy(device => Recorder.ActiveSessionFor(device.Identifier) != null)
               .ThenBy(device => !_presets.Any(preset => JobDevices.SameClass(preset.DeviceClass, device.DeviceClass)))
               .FirstOrDefault();

    /// <summary>
    /// A device, with a preset of its class.
    /// </summary>
    private void SelectDevice(ElementsHubDevice device)
    {
        // The error of a previous device is cleared along with the selection.
        _device = device;
        _error = null;
        if (device == null)
        {
            _draft = null;
            return;
        }
        // A device that is already measuring shows its run instead of a draft.
        var run = Recorder.ActiveSessionFor(device.Identifier);
        if (run != null)
        {
            ShowSession(run);
            return;
        }
        // The first preset of the device's class, or a fresh default. Profiles are cleared first
        // and loaded without awaiting; DefaultProfile runs when they arrive.
        _draft = DevicePresets.FirstOrDefault() ?? DefaultPreset(device);
        _profiles = [];
        _ = LoadProfiles(device);
        // Re-registers under the new device's identifier so the bring-to-front lookup follows the
        // selection.
        Register();
    }

    private void SelectPreset(InlineMonitorPreset preset)
    {
        _draft = preset;
        _error = null;
        // A stored preset may name a profile the current device does not offer; DefaultProfile
        // swaps it for one the device has.
        DefaultProfile();
    }

    /// <summary>
    /// Profile the draft measures with.
    /// </summary>
    private ElementsHubMeasurementProfile SelectedProfile => _profiles.FirstOrDefault(profile => profile.Identifier == _draft?.ProfileId);

    /// <summary>
    /// Profiles of the selected device.
    /// </summary>
    private async Task LoadProfiles(ElementsHubDevice device)
    {
        try
        {
            // Runs without awaiting from SelectDevice and NewRun, so the list is filled in after
            // the wizard has already rendered.
            var profiles = await ElementsHub.GetMeasurementProfiles(device.Identifier);
            _profiles = [.. profiles];
        }
        catch (Exception ex)
        {
            // The device may not be connected anymore, the preset keeps its own profile and start shows the error.
            _profiles = [];
            RLog.Warning("Inline monitor: the measurement profiles of {Device} could not be read: {Message}", device.Identifier, ex.Message);
        }
        // StateHasChanged is needed because this method is not awaited from any event callback
        // that would redraw afterwards.
        DefaultProfile();
        StateHasChanged();
    }

    /// <summary>
    /// A licensed profile, when the draft has none or one the device does not offer.
    /// </summary>
    private void DefaultProfile()
    {
        // Nothing changes when there is no draft, when the profiles are not known yet, or when the
        // draft's profile is among them.
        if (_draft == null || _profiles.Count == 0 || _profiles.Any(profile => profile.Identifier == _draft.ProfileId))
        {
            return;
        }
        // The first licensed profile, else the first one. For example, with profiles [X
        // unlicensed, Y licensed] and a draft naming Z, the draft gets Y's identifier and
        // measurement key.
        var choice = _profiles.FirstOrDefault(candidate => candidate.IsLicensed) ?? _profiles[0];
        _draft = _draft with
        {
            ProfileId = choice.Identifier,
            MeasurementKey = choice.MeasurementKey
        };
    }

    private void SelectProfile(ElementsHubMeasurementProfile profile)
    {
        // Null selections are ignored. Profile id and measurement key are always set together so
        // the two cannot disagree.
        if (_draft == null || profile == null)
        {
            return;
        }
        _draft = _draft with
        {
            ProfileId = profile.Identifier,
            MeasurementKey = profile.MeasurementKey
        };
    }

    /// <summary>
    /// Title of a profile, plus that it is not licensed.
    /// </summary>
    private string ProfileTitle(ElementsHubMeasurementProfile profile)
        => profile is null
            ? "-"
            : profile.IsLicensed
                ? profile.Title
                : $"{profile.Title} ({L["not licensed"]})";
    private void SelectImageMode(string mode)
    {
        if (_draft != null)
        {
            // A null mode counts as "none". Choosing "everyNth" fills N with 10 when the draft has
            // none yet; other modes keep N as it was. For example, mode "everyNth" with
            // ImageEveryN null gives N = 10.
            var chosen = mode ?? "none";
            _draft = _draft with { ImageMode = chosen, ImageEveryN = chosen == "everyNth" ? _draft.ImageEveryN ?? 10 : _draft.ImageEveryN };
        }
    }

    private void NewPreset()
    {
        if (_device != null)
        {
            // The number counts the device class's saved presets, so with two of them the name is
            // "Preset 3"; the profile is then chosen by DefaultProfile.
            _draft = DefaultPreset(_device) with { Name = L["Preset {0}", DevicePresets.Count + 1] };
            DefaultProfile();
        }
    }

    /// <summary>
    /// Only name and device class are set; every other field keeps the record's default.
    /// </summary>
    private InlineMonitorPreset DefaultPreset(ElementsHubDevice device)
        => new()
        {
            Name = L["Monitor {0}", DeviceClassTitle(device.DeviceClass)],
            DeviceClass = device.DeviceClass
        };

    private async Task DeletePreset()
    {
        // A null draft or a declined dialog returns without deleting.
        if (_draft == null || !await AlertService.ShowConfirm(
                L["Delete preset?"],
                L["The preset {0} is deleted; its limits stay as a reference tolerance.", _draft.Name],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Delete"],
                    CancelButton = L["Cancel"],
                    Style = AlertStyle.Danger
                }))
        {
            return;
        }
        // After the reload, the draft falls back to the first remaining preset of the class, then
        // a default for the device, then null.
        await Store.DeletePreset(_draft.Id);
        var presets = await Store.GetPresets();
        _presets = [.. presets];
        _draft = DevicePresets.FirstOrDefault() ?? (_device != null ? DefaultPreset(_device) : null);
    }

    /// <summary>
    /// Start of a run, on the device of the window.
    /// </summary>
    private async Task StartRun()
    {
        // _busy keeps a second click from starting a second run while the first start is still
        // awaited.
        if (_device == null || _draft == null || _busy)
        {
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            var preset = _draft with
            {
                Name = string.IsNullOrWhiteSpace(_draft.Name) ? L["Monitor"] : _draft.Name.Trim()
            };
            // The preset is saved and reloaded before the run starts, so it stays in the list even
            // if the start then fails.
            await Store.SavePreset(preset);
            var presets = await Store.GetPresets();
            _presets = [.. presets];
            // A blank batch is passed as null, any other is trimmed.
            var session = await Recorder.Start(_device, preset, string.IsNullOrWhiteSpace(_batch) ? null : _batch.Trim(), CancellationToken.None);
            ShowSession(session);
        }
        catch (Exception ex)
        {
            // Start failures stay in the wizard as text under the draft, and the draft is kept for
            // another try.
            _error = ElementsHubErrors.Describe(ex, L).Text;
            RLog.Warning(ex, "Inline monitor: the run could not be started");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shows a run in the window, own or bought from the wizard.
    /// </summary>
    private void ShowSession(InlineRunSession session)
    {
        if (_disposed)
        {
            return;
        }
        // The previous run's handlers are removed first; otherwise its readings would still
        // trigger redraws and notices in this window.
        if (_session != null)
        {
            _session.Changed -= OnSessionChanged;
            _session.Failed -= OnSessionFailed;
            _session.Interrupted -= OnSessionInterrupted;
        }
        _session = session;
        // A run shown again leaves the list of earlier runs, so it is not listed twice when it
        // ends once more.
        _endedSessions.Remove(session);
        // The device follows the run; if the run's device is not connected, the current selection
        // stays.
        _device = _devices.FirstOrDefault(device => string.Equals(device.Identifier, session.Record.DeviceIdentifier, StringComparison.OrdinalIgnoreCase)) ?? _device;
        session.Changed += OnSessionChanged;
        session.Failed += OnSessionFailed;
        session.Interrupted += OnSessionInterrupted;
        // Table review titles with the bundle name, a live run with the device's serial number.
        Title = $"{L["Inline monitor"]} · {(_table != null ? session.Record.BundleName : session.Record.SerialNumber)}";
        Refresh();
        // The table key in table review, otherwise the run's device, so a run taken over from
        // another device moves this window's registration to that device.
        Register(BundleId != null ? TableKey(BundleId) : session.Record.DeviceIdentifier);
    }

    private void NewRun()
    {
        // Acts only on a run that has ended; an active run has to be stopped first.
        if (_session is { IsActive: false })
        {
            _session.Changed -= OnSessionChanged;
            _session.Failed -= OnSessionFailed;
            _session.Interrupted -= OnSessionInterrupted;
            // The ended run goes to the front of the earlier-runs list, and the draft takes its
            // preset so the next run starts with the same settings.
            _endedSessions.Insert(0, _session);
            _draft = _session.Preset;
            _session = null;
            // Fresh empty collections, so the wizard starts without the old tiles.
            _keys = new List<string>();
            _snapshots = new Dictionary<string, InlineValueSnapshot>();
            Title = L["Inline monitor"];
            _devices = [.. ElementsHub.ConnectedDevices];
            // When the device is gone, PreferredDevice picks another, and one that is already
            // measuring is not selected, leaving the wizard without a device. When the device is
            // still connected, only its profiles are reloaded.
            if (_device == null || _devices.All(device => device.Identifier != _device.Identifier))
            {
                var device = PreferredDevice();
                SelectDevice(device != null && Recorder.ActiveSessionFor(device.Identifier) == null ? device : null);
            }
            else
            {
                _ = LoadProfiles(_device);
            }
        }
    }

    /// <summary>
    /// Stops just this run at once, with the window still open.
    /// </summary>
    private async Task StopRun()
    {
        if (_session == null)
            return;
        _busy = true;
        try
        {
            // A failing stop is shown as an error notice; the run keeps its state in the window.
            await Recorder.Stop(_session, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowToast(ElementsHubErrors.Describe(ex, L).Text, "error");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Limits of a value, in the run and the preset so that they go on with the next run of the device.
    /// </summary>
    private async Task SetLimits(string key, InlineLimits limits)
    {
        if (_session == null)
        {
            return;
        }
        try
        {
            // Table review sets the limit on the table. A live run sets it through the recorder on
            // the run and its preset, then reloads presets so the next run of the device starts
            // with it.
            if (_table is not null)
            {
                await _table.SetLimits(key, limits);
            }
            else
            {
                await Recorder.SetLimits(_session.Preset, key, limits, _session);
                var presets = await Store.GetPresets();
                _presets = [.. presets];
            }
            Refresh();
        }
        catch (Exception ex)
        {
            // Errors become a notice, so a rejected limit does not tear down the window.
            ShowToast(UserMessages.For(ex, L), "error");
        }
    }

    /// <summary>
    /// Hides a value in the preset and the run, and the tile goes right away.
    /// </summary>
    private async Task HideValue(string key)
    {
        if (_session == null)
            return;
        // The preset's value list is rebuilt from the keys on screen minus the hidden one. Keys
        // the preset already has keep their entries; the others get a new entry named by
        // ValueInfo. For example, tiles A, B, C with an empty preset and B hidden give entries for
        // A and C only.
        var values = _keys
            .Where(candidate => candidate != key)
            .Select(candidate =>
            {
                var info = ValueInfo(candidate);
                return _session.Preset.Values.FirstOrDefault(value => value.Key == candidate)
                       ?? new InlineMonitorValue { Key = candidate, Label = info.Label, Unit = info.Unit, Decimals = info.Decimals };
            })
            .ToList();
        await ApplyPreset(_session.Preset with { Values = values });
    }

    /// <summary>
    /// Every value comes back, the ones not in the preset as they are named.
    /// </summary>
    private async Task ShowHiddenValues()
    {
        if (_session == null)
            return;
        // The preset's values stay first in their order, and each hidden measurement value is
        // appended with the name, unit and decimals ValueInfo gives it.
        var values = _session.Preset.Values
            .Concat(HiddenValues.Select(key =>
            {
                var info = ValueInfo(key);
                return new InlineMonitorValue { Key = key, Label = info.Label, Unit = info.Unit, Decimals = info.Decimals };
            }))
            .ToList();
        await ApplyPreset(_session.Preset with { Values = values });
    }

    /// <summary>
    /// The whole table in a window of its own, chart, tool and limits.
    /// </summary>
    private async Task OpenTable()
    {
        // Does nothing while the wizard is shown.
        if (_session != null)
            await Measurements.OpenMeasurement(_session.Record.BundleId, _session.Record.BundleName);
    }

    /// <summary>
    /// Wizard that connects a device to the Elements Hub.
    /// </summary>
    private static Task OpenHubConnect()
        => CorUI.CorWindow.Open<HubConnectWizard>();

    /// <summary>
    /// Full screen for plugging the device, and back. The run goes on, the window is only moved.
    /// </summary>
    private async Task ToggleFullScreen()
    {
        // The flag goes up first so ConfirmClose does not ask about the run. The registration is
        // removed before OpenFor so that the switch back from full screen, which does look up the
        // key, opens a new window instead of finding this one.
        _switchingWindow = true;
        if (_registeredFor != null)
        {
            OpenWindows.TryRemove(_registeredFor, out _);
            _registeredFor = null;
        }
        // The run's device wins over the selected device, which wins over the parameter.
        var deviceIdentifier = _session?.Record.DeviceIdentifier ?? _device?.Identifier ?? DeviceIdentifier;
        await OpenFor(deviceIdentifier, !FullScreenMode, BundleId);
        // This window closes after the new one has opened; the run keeps going because the
        // recorder owns it.
        await WindowContext.CloseAsync();
    }

    /// <summary>
    /// Redraw gathered to once per <see cref="RenderInterval"/>, so that a fast device is not rendered to pieces while the window is updated directly with every reading.
    /// </summary>
    private void OnSessionChanged(InlineRunSession session)
    {
        // Exchange returns the old flag. If it was 1, a redraw is already queued and this reading
        // will appear in it. For example, 40 readings within 250 ms cause one redraw.
        if (Interlocked.Exchange(ref _renderPending, 1) == 1)
        {
            return;
        }
        _ = InvokeAsync(async () =>
        {
            await Task.Delay(RenderInterval);
            // The flag is reset before Refresh, so a reading that arrives during Refresh schedules
            // the next redraw instead of being lost.
            Interlocked.Exchange(ref _renderPending, 0);
            Refresh();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A reading that failed, as a notice rather than a failure of the window.
    /// </summary>
    private void OnSessionFailed(InlineRunSession session, InlineRunFailure failure)
    {
        // The session raises this event outside the component's dispatcher, so the notice is
        // queued through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            ShowToast(L["Reading {0} failed: {1}", failure.Sequence, ElementsHubErrors.Text(failure.Code, failure.Message, L)], "error");
        });
    }

    /// <summary>
    /// The run waits for its device, the device untethered before the settling this goes by itself.
    /// </summary>
    private void OnSessionInterrupted(InlineRunSession session, HubRunInterrupted interruption)
    {
        // Shown as a warning; the run's state in the window changes with the next Refresh.
        _ = InvokeAsync(() =>
        {
            ShowToast(L["Interrupted, the run waits for its device. {0}", InterruptionText(interruption)], "warning");
        });
    }

    /// <summary>
    /// A run that has been started or finished from the wizard is taken over here, otherwise the window looks at nothing.
    /// </summary>
    private void OnSessionsChanged()
    {
        _ = InvokeAsync(() =>
        {
            // Takes over only while the wizard is shown for a device; a window that already shows
            // a run keeps it. The redraw happens either way, so the list of running runs stays
            // current.
            if (_session == null && _device != null)
            {
                var run = Recorder.ActiveSessionFor(_device.Identifier);
                if (run != null)
                {
                    ShowSession(run);
                }
            }
            StateHasChanged();
        });
    }

    private void OnDevicesChanged(object sender, EventArgs e)
    {
        _ = InvokeAsync(() =>
        {
            _devices = [.. ElementsHub.ConnectedDevices];
            // A window that shows a run keeps its device. In the wizard, a selection whose device
            // is gone is replaced by PreferredDevice, which can be null.
            if (_session == null && (_device == null || _devices.All(device => device.Identifier != _device.Identifier)))
            {
                SelectDevice(PreferredDevice());
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Values of the run the tiles show, copied so that nothing changes while they are rendered.
    /// </summary>
    private void Refresh()
    {
        // Without a run there is nothing to copy, and _keys and _snapshots stay as they are.
        if (_session == null)
            return;
        // The trend holds at least 5 readings; a preset trend length of 3 gives 5. The histogram
        // uses the same count when it is not set to the whole run.
        var count = Math.Max(5, _session.Preset.TrendLength);
        // Read once outside the lambda, so the whole snapshot uses one setting.
        var wholeRun = _wholeRun;
        (_keys, _snapshots) = _session.Read(session =>
        {
            // The preset values in their order, without a preset every measurement value.
            var all = session.Preset.Values.Count > 0
                ? session.Keys.ToList()
                : session.Keys.Where(IsMeasurementValue).OrderBy(key => _columnOrder.GetValueOrDefault(key, int.MaxValue)).ToList();
            // Built new on each refresh, so render code never sees a dictionary that is being
            // filled. Keys without statistics get no entry, and AddTile shows them as empty.
            var snapshots = new Dictionary<string, InlineValueSnapshot>();
            foreach (var key in all)
            {
                var stats = session.Statistics(key);
                // The histogram covers the whole run, unless a trend is asked for.
                if (stats is not null)
                    snapshots[key] = new InlineValueSnapshot(stats.Latest, stats.LatestSeverity, stats.Count, stats.Warnings, stats.Errors, stats.Mean, stats.StandardDeviation,
                        stats.Recent(count), stats.Histogram(HistogramBins, wholeRun ? null : count), stats.Limits);
            }
            // The keys and snapshots are replaced together in one tuple assignment, keeping the
            // tiles and their values in step.
            return (all, snapshots);
        });
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The histograms use the range of the table or the trend, so they follow the switch.
        if (_session != null && _lastWholeRun != _wholeRun)
        {
            // The field is updated before the redraw, so the render this triggers finds the values
            // equal and does not refresh again.
            _lastWholeRun = _wholeRun;
            Refresh();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Whether a column of a recorded table holds the measurement itself: not for reading rates, other devices, conditions, data that is only used to calculate, or thresholds such as a pass/fail limit.
    /// </summary>
    private bool IsMeasurementValue(string key) =>
        _metrics.TryGetValue(key, out var metric)
        && metric.Category is not ("device" or "recalculation")
        && metric.DisplayMode is not (DisplayMode.CalculatedHidden or DisplayMode.Technical);

    /// <summary>
    /// Connected devices without a run, for another window.
    /// </summary>
    private IEnumerable<ElementsHubDevice> IdleDevices => _devices.Where(device => !string.Equals(device.Identifier, _session?.Record.DeviceIdentifier, StringComparison.OrdinalIgnoreCase) && Recorder.ActiveSessionFor(device.Identifier) == null);

    /// <summary>
    /// Measurement values the device delivers, but that the preset does not show.
    /// </summary>
    private IReadOnlyList<string> HiddenValues => _session?.HiddenKeys.Where(IsMeasurementValue).ToList() ?? [];

    /// <summary>
    /// Name, unit and precision of a value: what the preset says, otherwise what the application names the metric.
    /// </summary>
    private ValueDisplay ValueInfo(string key)
    {
        // Each field is taken from the preset entry when it has one, and from the metric or device
        // otherwise.
        var preset = _session?.Preset.Values.FirstOrDefault(value => value.Key == key);
        if (_metrics.TryGetValue(key, out var metric))
        {
            // For example, a preset entry with a label only shows that label with the metric's
            // unit and decimals; with no decimals anywhere, 2 are used.
            return new(preset?.Label ?? MetricDisplayNames.DisplayName(metric), preset?.Unit ?? metric.Unit, preset?.Decimals ?? metric.DecimalPlaces ?? 2);
        }
        // Device readings and condition values are not metrics, the native name fits.
        return new ValueDisplay(preset?.Label ?? _session?.DeviceName(key) ?? key, preset?.Unit, preset?.Decimals ?? 3);
    }

    /// <summary>
    /// Null shows the prompt to choose a device; otherwise the class title and serial number,
    /// joined by a middle dot.
    /// </summary>
    private string DeviceTitle(ElementsHubDevice device) =>
        device == null ? L["Choose a device"] : DeviceClassTitle(device.DeviceClass) + " · " + device.SerialNumber;

    /// <summary>
    /// The class is normalised by JobDevices.Current and lowercased for the match. An unknown class
    /// returns the original string, not the normalised one.
    /// </summary>
    private static string DeviceClassTitle(string deviceClass)
    {
        return JobDevices.Current(deviceClass).ToLowerInvariant() switch
        {
            "id-inline" => "ID Inline",
            "id-core" => "ID Core",
            "id-inline-mock" => "ID Inline (Mock)",
            "aido" => "AIDO",
            "aido-mock" => "AIDO (Mock)",
            _ => deviceClass
        };
    }

    /// <summary>
    /// "none" and any unknown mode both read as no images.
    /// </summary>
    private string ImageModeTitle(string mode) => mode switch
    {
        "all" => L["Every reading"],
        "everyNth" => L["Every N-th"],
        _ => L["No images"]
    };

    /// <summary>
    /// The state string is used directly as a CSS class on the run bar.
    /// </summary>
    private static string StateClass(HubRunStatus status) => status.State;

    /// <summary>
    /// Unknown states get the square icon and, in StateTitle, the "Stopped" title.
    /// </summary>
    private static string StateIcon(HubRunStatus status) => status.State switch
    {
        "running" => "radio",
        "stopping" => "loader",
        "waiting" => "unplug",
        "completed" => "circle-check",
        "failed" => "circle-alert",
        _ => "square"
    };

    private string StateTitle(HubRunStatus status) => status.State switch
    {
        "running" => L["Running"],
        "stopping" => L["Stopping"],
        "waiting" => L["Waiting for the device"],
        "completed" => L["Completed"],
        "failed" => L["Run failed"],
        _ => L["Stopped"]
    };

    /// <summary>
    /// An unknown end reason shows the generic error text, with "-" when no message came with it.
    /// </summary>
    private string EndText(HubRunStatus status) => status.EndReason switch
    {
        "count" => L["The run took all its readings."],
        "duration" => L["The run reached its duration."],
        "stopped" => L["The run was stopped."],
        "failures" => L["The run stopped after {0} failed readings in a row: {1}", status.ConsecutiveFailures, ElementsHubErrors.Text(status.LastErrorCode, status.LastErrorMessage, L)],
        "deviceDisconnected" => L["The run ended because the device was disconnected."],
        "hubShutdown" => L["The run ended because the Elements Hub stopped."],
        "diskFull" => L["The run ended because the disk of the Elements Hub is almost full: {0}", status.LastErrorMessage ?? "-"],
        _ => L["The run ended with an error: {0}", status.LastErrorMessage ?? "-"]
    };

    /// <summary>
    /// What the run waits on, and that it goes on by itself.
    /// </summary>
    private string WaitingText(HubRunInterrupted interruption)
        => L["The run waits for its device and goes on by itself once it is back. {0}", InterruptionText(interruption)];

    /// <summary>
    /// Why a run was interrupted, in the present, for the notice during the run.
    /// </summary>
    private string InterruptionText(HubRunInterrupted interruption) => interruption?.Reason switch
    {
        "deviceDisconnected" => L["The device was disconnected."],
        "failures" => L["Several readings in a row failed: {0}", ElementsHubErrors.Text(interruption.Code, interruption.Message, L)],
        "readingTimeout" => L["A reading did not finish; the device is reconnected."],
        "hubRestart" => L["The Elements Hub was restarted."],
        _ => ""
    };

    /// <summary>
    /// An active run divides readings by wall-clock time since its start; an ended run, or one with
    /// no elapsed time, uses the status's own rate. For example, 300 readings in 60 s give
    /// "5.00/s", written with the current culture's decimal separator.
    /// </summary>
    private static string Rate(HubRunStatus status)
    {
        var seconds = ((status.EndedAt ?? DateTimeOffset.UtcNow) - status.StartedAt).TotalSeconds;
        var rate = status.IsActive && seconds > 0 ? status.Readings / seconds : status.ReadingsPerSecond;
        return rate.ToString("0.00", CultureInfo.CurrentCulture) + "/s";
    }

    /// <summary>
    /// Hours are not wrapped: 26 h 5 min 3 s shows as "26:05:03". A start time later than the end
    /// or now shows "0:00:00".
    /// </summary>
    private static string Elapsed(HubRunStatus status)
    {
        var elapsed = (status.EndedAt ?? DateTimeOffset.UtcNow) - status.StartedAt;
        return elapsed < TimeSpan.Zero ? "0:00:00" : $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Round-trip text in the invariant culture, so the number inputs get text that Whole and
    /// Decimal parse back the same way; for example 0.5 becomes "0.5", and null stays null.
    /// </summary>
    private static string Text(double? value) => value?.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole number above zero, otherwise nothing: the preset keeps no limit of the kind.
    /// </summary>
    private static int? Whole(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;

    /// <summary>
    /// Whole number, zero being a value: zero free disk is no protection against any fill.
    /// </summary>
    private static int? WholeOrZero(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= 0 ? number : null;

    /// <summary>
    /// Decimal number above zero, otherwise no limit.
    /// </summary>
    private static double? Decimal(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;

    private void RenameDraft(ChangeEventArgs e)
    {
        // A change without a value keeps the old name.
        _draft = _draft with { Name = e.Value?.ToString() ?? _draft.Name };
    }

    private void SetImageEveryN(string value)
    {
        // Empty, invalid or non-positive text stores null; the input then shows 10.
        _draft = _draft with { ImageEveryN = Whole(value) };
    }

    private void SetInterval(string value)
    {
        // Null means no interval; the input shows its placeholder for it.
        _draft = _draft with { IntervalMs = Whole(value) };
    }

    private void SetCount(string value)
    {
        // Null means the run has no reading count and goes until it is stopped.
        _draft = _draft with { Count = Whole(value) };
    }

    /// <summary>
    /// Duration in minutes, kept in seconds.
    /// </summary>
    private void SetDuration(string value)
    {
        // Minutes are entered, seconds are stored; "1.5" gives 90. Invalid text gives null, and
        // null times 60 stays null.
        _draft = _draft with { DurationSeconds = Decimal(value) * 60 };
    }

    private void SetTrendLength(string value)
    {
        // Invalid text gives 100 and anything under 5 gives 5, so "abc" becomes 100 and "3"
        // becomes 5.
        _draft = _draft with { TrendLength = Math.Max(5, Whole(value) ?? 100) };
    }

    private void ShowEveryValue()
    {
        // An empty value list is the state in which the wizard reads "Every value of the reading"
        // and Refresh shows every measurement value.
        _draft = _draft with { Values = new List<InlineMonitorValue>() };
    }

    private void SetAutoResume(bool value)
    {
        _draft = _draft with { AutoResume = value };
    }

    private void SetMinimumFreeDisk(string value)
    {
        // Zero is kept as a value here, while empty or negative text stores null; the input then
        // shows the default as its placeholder.
        _draft = _draft with { MinimumFreeDiskMb = WholeOrZero(value) };
    }

    private void SetBatch(ChangeEventArgs e)
    {
        // Bound to oninput, so the batch follows every keystroke, not only leaving the field.
        _batch = e.Value?.ToString() ?? string.Empty;
    }

    private void ShowToast(string text, string kind)
    {
        var toast = new Toast(text, kind);
        _toasts.Add(toast);
        // At most four notices at once; a fifth pushes out the oldest.
        if (_toasts.Count > 4)
        {
            _toasts.RemoveAt(0);
        }
        StateHasChanged();
        _ = InvokeAsync(async () =>
        {
            // Errors stay 6 s, others 3.5 s. Remove does nothing if the notice was already pushed
            // out or clicked away.
            await Task.Delay(kind == "error" ? 6000 : 3500);
            _toasts.Remove(toast);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Gives the window an id, so that a second click on its button brings this one to the front.
    /// </summary>
    private void Register(string deviceIdentifier = null)
    {
        if (_disposed)
        {
            return;
        }
        // The explicit key wins, then the selected device, then the parameter, then "".
        var key = deviceIdentifier ?? _device?.Identifier ?? DeviceIdentifier ?? "";
        // Registering under the same key again does nothing, so repeated calls from the start-up
        // path are cheap.
        if (_registeredFor == key)
        {
            return;
        }
        if (_registeredFor != null)
        {
            OpenWindows.TryRemove(_registeredFor, out _);
        }
        _registeredFor = key;
        // The indexer replaces any entry already under the key. The stored delegate brings this
        // window forward only while its context is available and the window service can show
        // windows; otherwise it completes without doing anything.
        OpenWindows[key] = () => WindowContext.IsAvailable && WindowService is IWindowVisibilityController controller
            ? controller.ShowWindow(WindowContext.Config.Id)
            : Task.CompletedTask;
    }

    /// <summary>
    /// A run measures on, so leaving means asking twice.
    /// </summary>
    private async Task<bool> ConfirmClose()
    {
        // No question is asked when the window is only switching mode or when no run is active.
        if (_switchingWindow || _session is not { IsActive: true })
        {
            return true;
        }
        // CorUI would answer with their texts, the application keeps its own.
        if (_culture != null)
        {
            // The captured culture is set again so L produces the application's texts in the
            // dialogs.
            CultureInfo.CurrentUICulture = _culture;
        }
        // The first dialog's confirm button keeps the run going and closes the window. Its cancel
        // button leads to a second dialog, whose confirm stops the run.
        if (!await AlertService.ShowConfirm(
                L["The run goes on"],
                L["It keeps recording into its table while this window is closed. Open the inline monitor again to see it."],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Keep running"],
                    CancelButton = L["Stop the run"]
                }))
        {
            if (await AlertService.ShowConfirm(
                    L["Stop the run?"],
                    L["The device stops measuring. The readings taken so far stay in the table."],
                    new AlertConfirmOptions
                    {
                        ConfirmButton = L["Stop the run"],
                        CancelButton = L["Keep running"],
                        Style = AlertStyle.Danger
                    }))
            {
                try
                {
                    // The run is a service of its own, so closing the window no longer stops it.
                    await Recorder.Stop(_session, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A failed stop is only logged; the window still closes.
                    RLog.Warning(ex, "Inline monitor: stopping the run on close failed");
                }
            }
        }
        // Every path returns true, so the window closes once the dialogs are answered.
        return true;
    }

    public void Dispose()
    {
        // The flag is set first so pending continuations in the start-up methods return instead of
        // registering again.
        _disposed = true;
        ElementsHub.ConnectedDevicesChanged -= OnDevicesChanged;
        Recorder.SessionsChanged -= OnSessionsChanged;
        if (_session != null)
        {
            _session.Changed -= OnSessionChanged;
            _session.Failed -= OnSessionFailed;
            _session.Interrupted -= OnSessionInterrupted;
        }
        // Releases a table under review. The registration is removed so OpenFor does not find a
        // closed window.
        _table?.Dispose();
        if (_registeredFor != null)
        {
            OpenWindows.TryRemove(_registeredFor, out _);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the renderer can match frames between
        // renders. Each helper below takes a base number and uses fixed offsets from it, which is
        // why callers leave gaps.
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "TitleIcon", "activity");
        builder.AddAttribute(3, "ToolbarItems", (RenderFragment)RenderToolbar);
        builder.AddAttribute(30, "Content", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Range of the histograms, the table and full screen.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        // The histogram switch and the table button exist only while a run or table is shown.
        if (_session != null)
        {
            builder.OpenComponent<SegmentedControl<bool>>(4);
            builder.AddComponentParameter(5, "Items", new[] { true, false });
            builder.AddComponentParameter(6, "Value", _wholeRun);
            // The callback only stores the choice; OnAfterRender notices the change and rebuilds
            // the snapshots.
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _wholeRun = value; }));
            builder.AddComponentParameter(8, "AriaLabel", L["Histogram over"].Value);
            // The label reads "Whole table" in table review and "Whole run" otherwise; the trend
            // label falls back to 100 when no preset is shown.
            builder.AddAttribute(9, "ItemTemplate", (RenderFragment<bool>)(wholeRun => inner =>
                inner.AddContent(10, wholeRun
                    ? (_table != null ? L["Whole table"] : L["Whole run"])
                    : L["Last {0}", Preset?.TrendLength ?? 100])));
            builder.CloseComponent();

            builder.OpenComponent<Spacer>(12);
            builder.CloseComponent();

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "im-toolbar-button");
            builder.AddAttribute(16, "title", L["Open table"]);
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTable));
            // An attribute with only a name and no value adds the marker that this window's scoped
            // styles select on; every element built here carries it.
            builder.AddAttribute(18, CssScope);
            AddIcon(builder, 19, "table-2", 17);
            builder.CloseElement();
        }

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "im-toolbar-button");
        builder.AddAttribute(24, "title", FullScreenMode ? L["Exit full screen"] : L["Full screen"]);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullScreen));
        builder.AddAttribute(26, CssScope);
        AddIcon(builder, 27, FullScreenMode ? "minimize-2" : "maximize-2", 17);
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(31, "div");
        // The base class "im" always applies, and "full-screen" is added in full-screen mode.
        builder.AddAttribute(32, "class", "im " + (FullScreenMode ? "full-screen" : ""));
        builder.AddAttribute(33, CssScope);

        // The checks run in order: missing table, table still loading, hub not available, wizard,
        // table review, live run.
        if (_tableMissing)
        {
            OpenScoped(builder, 34, "div", "im-center");
            TextElement(builder, 37, "p", "im-muted", L["The table no longer exists."]);
            builder.CloseElement();
        }
        else if (_session == null && BundleId != null && _endedSessions.Count == 0)
        {
            OpenScoped(builder, 41, "div", "im-center");
            builder.OpenComponent<Spinner>(44);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_session == null && !_hub.IsAvailable)
        {
            OpenScoped(builder, 45, "div", "im-center");
            TextElement(builder, 48, "p", "im-muted", L["The inline monitor needs the Elements Hub, which this application does not include."]);
            builder.CloseElement();
        }
        else if (_session == null)
        {
            RenderSetup(builder);
        }
        else if (_table != null)
        {
            RenderTable(builder);
        }
        else
        {
            RenderRun(builder);
        }

        // Notices are drawn in every state, on top of whichever view is shown.
        RenderToasts(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// The wizard: device, preset and the runs to go back to.
    /// </summary>
    private void RenderSetup(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 52, "div", "im-setup");

        builder.OpenElement(55, "h1");
        builder.AddAttribute(56, CssScope);
        builder.AddContent(57, L["Inline monitor"]);
        builder.CloseElement();
        TextElement(builder, 59, "p", "im-muted", L["Measures continuously on an Elements Hub device and shows the values against their limits. Every reading goes into a table of its own, also while this window is closed."]);

        OpenScoped(builder, 64, "div", "im-field");
        TextElement(builder, 67, "span", "im-label", L["Device"]);
        // With no device connected, the wizard offers the connect dialog instead of a device menu.
        if (_devices.Count == 0)
        {
            OpenScoped(builder, 71, "div", "im-row");
            TextElement(builder, 74, "span", "im-muted", L["No device is connected."]);
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHubConnect));
            builder.AddAttribute(81, CssScope);
            AddIcon(builder, 82, "plug-zap", 14);
            builder.AddContent(85, " ");
            builder.AddContent(86, L["Connect Device"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The menu matches devices by identifier, and a pick goes through SelectDevice, which
            // may jump straight to that device's run.
            builder.OpenComponent<OptionMenu<ElementsHubDevice>>(87);
            builder.AddComponentParameter(88, "Items", _devices);
            builder.AddComponentParameter(89, "Value", _device);
            builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<ElementsHubDevice>(this, SelectDevice));
            builder.AddComponentParameter(91, "KeySelector", (Func<ElementsHubDevice, object>)(device => device?.Identifier));
            builder.AddAttribute(92, "ItemTemplate", (RenderFragment<ElementsHubDevice>)(device => inner => inner.AddContent(93, DeviceTitle(device))));
            builder.AddAttribute(94, "SelectedTemplate", (RenderFragment<ElementsHubDevice>)(device => inner => inner.AddContent(95, DeviceTitle(device))));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Presets are listed only for a selected device, and only those of its device class.
        if (_device != null)
        {
            OpenScoped(builder, 96, "div", "im-field");
            TextElement(builder, 99, "span", "im-label", L["Preset"]);
            OpenScoped(builder, 104, "div", "im-row");
            if (DevicePresets.Count > 0)
            {
                builder.OpenComponent<OptionMenu<InlineMonitorPreset>>(107);
                builder.AddComponentParameter(108, "Items", DevicePresets);
                builder.AddComponentParameter(109, "Value", _draft);
                builder.AddComponentParameter(110, "ValueChanged", EventCallback.Factory.Create<InlineMonitorPreset>(this, SelectPreset));
                builder.AddComponentParameter(111, "KeySelector", (Func<InlineMonitorPreset, object>)(preset => preset?.Id));
                builder.AddAttribute(112, "ItemTemplate", (RenderFragment<InlineMonitorPreset>)(preset => inner => inner.AddContent(113, preset.Name)));
                builder.AddAttribute(114, "SelectedTemplate", (RenderFragment<InlineMonitorPreset>)(preset => inner => inner.AddContent(115, preset?.Name)));
                builder.CloseComponent();
            }
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewPreset));
            builder.AddAttribute(118, CssScope);
            AddIcon(builder, 119, "plus", 14);
            builder.AddContent(122, " ");
            builder.AddContent(123, L["New preset"]);
            builder.CloseElement();
            // Delete appears only when the draft is a saved preset of this class; a new, unsaved
            // draft has no match by Id.
            if (_draft != null && DevicePresets.Any(preset => preset.Id == _draft.Id))
            {
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePreset));
                builder.AddAttribute(126, CssScope);
                AddIcon(builder, 127, "trash-2", 14);
                builder.AddContent(130, " ");
                builder.AddContent(131, L["Delete"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_draft != null)
        {
            RenderDraft(builder);
        }

        // Active runs of every device are listed; clicking one shows it in this window.
        var running = Recorder.Sessions.Where(session => session.IsActive).ToList();
        if (running.Count > 0)
        {
            OpenScoped(builder, 364, "div", "im-field");
            TextElement(builder, 367, "span", "im-label", L["Running runs"]);
            foreach (var active in running)
            {
                OpenScoped(builder, 371, "div", "im-row");
                builder.OpenElement(374, "button");
                builder.AddAttribute(375, "class", "link");
                builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSession(active)));
                builder.AddAttribute(377, CssScope);
                builder.AddContent(378, active.Record.BundleName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Runs that ended in this window during its lifetime, newest first.
        if (_endedSessions.Count > 0)
        {
            OpenScoped(builder, 379, "div", "im-field");
            TextElement(builder, 382, "span", "im-label", L["Earlier runs in this session"]);
            foreach (var ended in _endedSessions)
            {
                OpenScoped(builder, 386, "div", "im-row");
                builder.OpenElement(389, "button");
                builder.AddAttribute(390, "class", "link");
                builder.AddAttribute(391, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSession(ended)));
                builder.AddAttribute(392, CssScope);
                builder.AddContent(393, ended.Record.BundleName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Recorded tables that already belong to a listed run are left out; each one opens in a
        // window of its own.
        var recorded = OtherRecordedTables.ToList();
        if (recorded.Count > 0)
        {
            OpenScoped(builder, 394, "div", "im-field");
            TextElement(builder, 397, "span", "im-label", L["Recorded runs"]);
            foreach (var table in recorded)
            {
                OpenScoped(builder, 401, "div", "im-row");
                builder.OpenElement(404, "button");
                builder.AddAttribute(405, "class", "link");
                builder.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowRecordedTable(table)));
                builder.AddAttribute(407, CssScope);
                builder.AddContent(408, table.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            TextElement(builder, 409, "span", "im-hint", L["Any table can be shown here: Inline monitor in the side bar of the table."]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The preset the next run starts with.
    /// </summary>
    private void RenderDraft(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 132, "div", "im-preset");

        OpenScoped(builder, 135, "label", "im-field");
        TextElement(builder, 138, "span", "im-label", L["Name"]);
        builder.OpenElement(143, "input");
        builder.AddAttribute(144, "type", "text");
        builder.AddAttribute(145, "class", "im-text");
        builder.AddAttribute(146, "value", _draft.Name);
        builder.AddAttribute(147, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, RenameDraft));
        builder.AddAttribute(148, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        // The profile menu waits until the device's profiles have loaded.
        if (_profiles.Count > 0)
        {
            OpenScoped(builder, 149, "div", "im-field");
            TextElement(builder, 152, "span", "im-label", L["Measurement profile"]);
            builder.OpenComponent<OptionMenu<ElementsHubMeasurementProfile>>(157);
            builder.AddComponentParameter(158, "Items", _profiles);
            builder.AddComponentParameter(159, "Value", SelectedProfile);
            builder.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<ElementsHubMeasurementProfile>(this, SelectProfile));
            builder.AddComponentParameter(161, "KeySelector", (Func<ElementsHubMeasurementProfile, object>)(profile => profile?.Identifier));
            builder.AddAttribute(162, "ItemTemplate", (RenderFragment<ElementsHubMeasurementProfile>)(profile => inner => inner.AddContent(163, ProfileTitle(profile))));
            builder.AddAttribute(164, "SelectedTemplate", (RenderFragment<ElementsHubMeasurementProfile>)(profile => inner => inner.AddContent(165, ProfileTitle(profile))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        OpenScoped(builder, 166, "div", "im-field");
        TextElement(builder, 169, "span", "im-label", L["Images"]);
        OpenScoped(builder, 174, "div", "im-row");
        builder.OpenComponent<SegmentedControl<string>>(177);
        builder.AddComponentParameter(178, "Items", ImageModes);
        builder.AddComponentParameter(179, "Value", _draft.ImageMode);
        builder.AddComponentParameter(180, "ValueChanged", EventCallback.Factory.Create<string>(this, SelectImageMode));
        builder.AddAttribute(181, "ItemTemplate", (RenderFragment<string>)(mode => inner => inner.AddContent(182, ImageModeTitle(mode))));
        builder.CloseComponent();
        // The N field appears only for the every-N-th mode and shows 10 while the draft has no N.
        if (_draft.ImageMode == "everyNth")
        {
            OpenScoped(builder, 183, "span", "im-inline-number");
            builder.AddMarkupContent(186, "N ");
            OpenScoped(builder, 187, "span", "im-input");
            AddNumberInput(builder, 190, Text(_draft.ImageEveryN ?? 10), SetImageEveryN);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        TextElement(builder, 194, "span", "im-hint", L["The monitor never shows images; they go into the table for the analysis afterwards."]);
        builder.CloseElement();

        OpenScoped(builder, 199, "div", "im-grid");

        OpenScoped(builder, 202, "label", "im-field");
        TextElement(builder, 205, "span", "im-label", L["Interval (ms)"]);
        OpenScoped(builder, 210, "span", "im-input");
        // A null interval, count or duration shows the placeholder text, which states what null
        // means for the run.
        AddNumberInput(builder, 213, Text(_draft.IntervalMs), SetInterval, L["As fast as possible"]);
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 218, "label", "im-field");
        TextElement(builder, 221, "span", "im-label", L["Number of readings"]);
        OpenScoped(builder, 226, "span", "im-input");
        AddNumberInput(builder, 229, Text(_draft.Count), SetCount, L["Until stopped"]);
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 234, "label", "im-field");
        TextElement(builder, 237, "span", "im-label", L["Duration (min)"]);
        OpenScoped(builder, 242, "span", "im-input");
        // The duration is shown in minutes with at most two decimals, while SetDuration stores
        // seconds.
        AddNumberInput(builder, 245, Text(_draft.DurationSeconds / 60), SetDuration, L["Until stopped"], 2);
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 251, "label", "im-field");
        TextElement(builder, 254, "span", "im-label", L["Trend length"]);
        OpenScoped(builder, 259, "span", "im-input");
        AddNumberInput(builder, 262, Text(_draft.TrendLength), SetTrendLength);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        OpenScoped(builder, 266, "div", "im-field");
        TextElement(builder, 269, "span", "im-label", L["Shown values"]);
        OpenScoped(builder, 274, "div", "im-row");
        // An empty list reads as every value; otherwise the labels are joined with commas.
        TextElement(builder, 277, "span", "im-muted", _draft.Values.Count == 0
            ? L["Every value of the reading"]
            : string.Join(", ", _draft.Values.Select(value => value.Label)));
        if (_draft.Values.Count > 0)
        {
            builder.OpenElement(281, "button");
            builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowEveryValue));
            builder.AddAttribute(283, CssScope);
            builder.AddContent(284, L["Show every value"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        TextElement(builder, 286, "span", "im-hint", L["Values are hidden and limits set on the tiles while the run goes on."]);
        builder.CloseElement();

        OpenScoped(builder, 291, "details", "im-advanced");
        builder.OpenElement(294, "summary");
        builder.AddAttribute(295, CssScope);
        builder.AddContent(296, L["Advanced"]);
        builder.CloseElement();
        OpenScoped(builder, 298, "div", "im-field");
        builder.OpenComponent<Toggle>(301);
        builder.AddComponentParameter(302, "Title", L["Go on by itself after interruptions"].Value);
        builder.AddComponentParameter(303, "Checked", _draft.AutoResume);
        builder.AddComponentParameter(304, "CheckedChanged", EventCallback.Factory.Create<bool>(this, SetAutoResume));
        builder.CloseComponent();
        TextElement(builder, 306, "span", "im-hint", L["When the device is lost, a reading hangs, readings keep failing or the Elements Hub restarts, the run waits, reconnects the device and goes on. Off: the run ends."]);
        builder.CloseElement();
        OpenScoped(builder, 311, "label", "im-field");
        TextElement(builder, 314, "span", "im-label", L["Free disk space kept on the Elements Hub (MB)"]);
        OpenScoped(builder, 319, "span", "im-input");
        // An empty field leaves the free-disk minimum to the hub's default, as the placeholder
        // says.
        AddNumberInput(builder, 322, Text(_draft.MinimumFreeDiskMb), SetMinimumFreeDisk, L["Default of the Elements Hub (2048)"]);
        builder.CloseElement();
        TextElement(builder, 327, "span", "im-hint", L["A run does not start, or ends, when less is free, so images cannot fill the disk of the PC at the line."]);
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 332, "label", "im-field");
        TextElement(builder, 335, "span", "im-label", L["Batch"]);
        builder.OpenElement(340, "input");
        builder.AddAttribute(341, "type", "text");
        builder.AddAttribute(342, "class", "im-text");
        builder.AddAttribute(343, "value", _batch);
        builder.AddAttribute(344, "placeholder", L["optional"]);
        builder.AddAttribute(345, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetBatch));
        builder.AddAttribute(346, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        // The last start error, if any, is shown just above the start button.
        if (_error != null)
        {
            TextElement(builder, 347, "p", "im-error", _error);
        }

        OpenScoped(builder, 351, "div", "im-row end");
        builder.OpenElement(354, "button");
        builder.AddAttribute(355, "class", "primary large");
        // Disabled while a start or stop is awaited.
        builder.AddAttribute(356, "disabled", _busy);
        builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRun));
        builder.AddAttribute(358, CssScope);
        AddIcon(builder, 359, "play", 16);
        builder.AddContent(362, " ");
        builder.AddContent(363, L["Start run"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A recorded table under review.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 413, "div", "im-runbar table");
        OpenScoped(builder, 416, "span", "im-state");
        AddIcon(builder, 419, "table-2", 15);
        builder.AddContent(422, " ");
        builder.AddContent(423, L["Table"]);
        builder.CloseElement();
        TextElement(builder, 425, "span", "im-runbar-title", _table.Bundle.Name);
        // The row count of a table comes from the table session's reading counter.
        AddStat(builder, 430, "im-stat", L["Rows"], "hash", _session.Status.Readings);
        // A spinner is shown while the table is still being read; rows arrive during review.
        if (_table.IsLoading)
        {
            OpenScoped(builder, 439, "span", "im-stat");
            builder.OpenComponent<Spinner>(442);
            builder.CloseComponent();
            builder.AddContent(443, " ");
            builder.AddContent(444, L["Reading the table"]);
            builder.CloseElement();
        }
        builder.OpenComponent<Spacer>(445);
        builder.CloseComponent();
        // Shown when the table session reports a problem; the full text is in the tooltip.
        if (_session.Problem != null)
        {
            builder.OpenElement(446, "span");
            builder.AddAttribute(447, "class", "im-problem");
            builder.AddAttribute(448, "title", _session.Problem);
            builder.AddAttribute(449, CssScope);
            AddIcon(builder, 450, "circle-alert", 14);
            builder.AddContent(453, " ");
            builder.AddContent(454, L["The table could not be read completely."]);
            builder.CloseElement();
        }
        AddShowHiddenValues(builder, 455);
        builder.CloseElement();

        builder.OpenElement(466, "div");
        builder.AddAttribute(467, "class", "im-tiles");
        // Columns depends on the number of tiles: 0 or 1 gives 1, 3 gives 3, 4 gives 2, 5 or 6
        // give 3, and 7 or more give 4.
        builder.AddAttribute(468, "style", "--im-columns: " + Columns);
        builder.AddAttribute(469, CssScope);
        foreach (var key in _keys)
        {
            AddTile(builder, 470, key);
        }
        // An empty table shows a spinner while loading and a message once loading is done.
        if (_keys.Count == 0)
        {
            OpenScoped(builder, 478, "div", "im-center");
            if (_table.IsLoading)
            {
                builder.OpenComponent<Spinner>(481);
                builder.CloseComponent();
            }
            else
            {
                TextElement(builder, 482, "span", "im-muted", L["The table has no numeric values."]);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A run on a device, with its state and the tiles.
    /// </summary>
    private void RenderRun(RenderTreeBuilder builder)
    {
        // The status is read once, so every part of the bar describes the same moment.
        var status = _session.Status;
        builder.OpenElement(486, "div");
        builder.AddAttribute(487, "class", "im-runbar " + StateClass(status));
        builder.AddAttribute(488, CssScope);

        OpenScoped(builder, 489, "span", "im-state");
        AddIcon(builder, 492, StateIcon(status), 15);
        builder.AddContent(495, " ");
        builder.AddContent(496, StateTitle(status));
        builder.CloseElement();

        OpenScoped(builder, 498, "span", "im-runbar-title");
        builder.AddContent(501, Preset?.Name);
        builder.AddMarkupContent(502, " · ");
        builder.AddContent(503, _session.Record.SerialNumber);
        builder.CloseElement();

        AddStat(builder, 505, "im-stat", L["Readings"], "hash", status.Readings);
        AddStat(builder, 515, "im-stat", L["Readings per second"], "gauge", Rate(status));
        AddStat(builder, 525, "im-stat", L["Elapsed"], "timer", Elapsed(status));
        // The "failed" class is added only when at least one reading failed.
        AddStat(builder, 535, "im-stat " + (status.Failures > 0 ? "failed" : ""), L["Failed readings"], "circle-alert", status.Failures);
        AddStat(builder, 545, "im-stat", L["Stored in the table"], "database", _session.Stored);
        // The interruption counter appears only once the run has had an interruption.
        if (status.Interruptions > 0)
        {
            AddStat(builder, 554, "im-stat interrupted", L["Interruptions the run went on after"], "unplug", status.Interruptions);
        }

        builder.OpenComponent<Spacer>(563);
        builder.CloseComponent();

        // A connection problem is shown as a hint while the run retries; the full text is in the
        // tooltip.
        if (_session.Problem != null)
        {
            builder.OpenElement(564, "span");
            builder.AddAttribute(565, "class", "im-problem");
            builder.AddAttribute(566, "title", _session.Problem);
            builder.AddAttribute(567, CssScope);
            AddIcon(builder, 568, "wifi-off", 14);
            builder.AddContent(571, " ");
            builder.AddContent(572, L["Connection problem, retrying"]);
            builder.CloseElement();
        }
        AddShowHiddenValues(builder, 573);

        // Offers the first connected device that has no run, opening it in a window of its own.
        var idle = IdleDevices.FirstOrDefault();
        if (idle != null)
        {
            builder.OpenElement(584, "button");
            builder.AddAttribute(585, "title", L["Start a run on another device in a window of its own"]);
            builder.AddAttribute(586, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFor(idle.Identifier)));
            builder.AddAttribute(587, CssScope);
            AddIcon(builder, 588, "square-plus", 14);
            builder.AddContent(591, " ");
            builder.AddContent(592, L["Other device"]);
            builder.CloseElement();
        }

        // An active run offers Stop; an ended run offers New run, which brings back the wizard.
        if (_session.IsActive)
        {
            builder.OpenElement(593, "button");
            builder.AddAttribute(594, "class", "im-stop");
            // Stop is disabled while a stop call is awaited or the run is already stopping.
            builder.AddAttribute(595, "disabled", _busy || status.State == "stopping");
            builder.AddAttribute(596, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopRun));
            builder.AddAttribute(597, CssScope);
            AddIcon(builder, 598, "square", 14);
            builder.AddContent(601, " ");
            builder.AddContent(602, L["Stop"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(603, "button");
            builder.AddAttribute(604, "class", "primary");
            builder.AddAttribute(605, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewRun));
            builder.AddAttribute(606, CssScope);
            AddIcon(builder, 607, "plus", 14);
            builder.AddContent(610, " ");
            builder.AddContent(611, L["New run"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // An ended run explains why it ended; a waiting run says what it waits for instead.
        if (!_session.IsActive && status.EndReason != null)
        {
            TextElement(builder, 612, "p", "im-ended", EndText(status));
        }
        else if (status.State == "waiting")
        {
            OpenScoped(builder, 616, "p", "im-waiting");
            AddIcon(builder, 619, "unplug", 15);
            builder.AddContent(622, " ");
            builder.AddContent(623, WaitingText(_session.Interruption));
            builder.CloseElement();
        }

        builder.OpenElement(624, "div");
        builder.AddAttribute(625, "class", "im-tiles");
        builder.AddAttribute(626, "style", "--im-columns: " + Columns);
        builder.AddAttribute(627, CssScope);
        foreach (var key in _keys)
        {
            AddTile(builder, 628, key);
        }
        // A run without values yet shows that it is waiting for its first reading.
        if (_keys.Count == 0)
        {
            OpenScoped(builder, 636, "div", "im-center");
            builder.OpenComponent<Spinner>(639);
            builder.CloseComponent();
            builder.AddContent(640, " ");
            TextElement(builder, 641, "span", "im-muted", L["Waiting for the first reading"]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderToasts(RenderTreeBuilder builder)
    {
        builder.OpenElement(645, "div");
        builder.AddAttribute(646, "class", "im-toasts");
        // Screen readers announce new notices without interrupting.
        builder.AddAttribute(647, "aria-live", "polite");
        builder.AddAttribute(648, CssScope);
        foreach (var toast in _toasts)
        {
            builder.OpenElement(649, "div");
            builder.AddAttribute(650, "class", "im-toast " + toast.Kind);
            // Clicking a notice removes it before its timer does.
            builder.AddAttribute(651, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _toasts.Remove(toast); }));
            builder.AddAttribute(652, CssScope);
            // Errors get the alert icon, warnings the unplug icon, anything else the info icon.
            AddIcon(builder, 653, toast.Kind switch
            {
                "error" => "circle-alert",
                "warning" => "unplug",
                _ => "info"
            }, 16);
            builder.OpenElement(657, "span");
            builder.AddAttribute(658, CssScope);
            builder.AddContent(659, toast.Text);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Tile of a value, with its limits and the way to hide it.
    /// </summary>
    private void AddTile(RenderTreeBuilder builder, int sequence, string key)
    {
        // Uses sequence to sequence + 7, so callers leave a gap of eight.
        var info = ValueInfo(key);
        builder.OpenComponent<InlineValueTile>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", info.Label);
        builder.AddComponentParameter(sequence + 2, "Unit", info.Unit);
        builder.AddComponentParameter(sequence + 3, "Decimals", info.Decimals);
        builder.AddComponentParameter(sequence + 4, "DeviceName", _session.DeviceName(key));
        // A key without statistics yet gets the empty snapshot rather than null.
        builder.AddComponentParameter(sequence + 5, "Snapshot", _snapshots.GetValueOrDefault(key) ?? InlineValueSnapshot.Empty);
        // The lambdas capture the key, so each tile's callbacks act on its own value.
        builder.AddComponentParameter(sequence + 6, "LimitsChanged", EventCallback.Factory.Create<InlineLimits>(this, limits => SetLimits(key, limits)));
        builder.AddComponentParameter(sequence + 7, "Hidden", EventCallback.Factory.Create(this, () => HideValue(key)));
        // Tiles are keyed by value key, so each one keeps its component state when the order or
        // set of values changes.
        builder.SetKey(key);
        builder.CloseComponent();
    }

    private void AddShowHiddenValues(RenderTreeBuilder builder, int sequence)
    {
        // The button appears only when the run has hidden measurement values, and it shows how
        // many.
        if (HiddenValues.Count == 0)
        {
            return;
        }
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHiddenValues));
        builder.AddAttribute(sequence + 2, CssScope);
        // The icon takes three sequence numbers, so the text continues at offset 6.
        AddIcon(builder, sequence + 3, "eye", 14);
        builder.AddContent(sequence + 6, " ");
        builder.AddContent(sequence + 7, L["Show hidden values"]);
        builder.AddContent(sequence + 8, " (");
        builder.AddContent(sequence + 9, HiddenValues.Count);
        builder.AddContent(sequence + 10, ")");
        builder.CloseElement();
    }

    private void AddNumberInput(RenderTreeBuilder builder, int sequence, string value, Action<string> changed, string placeholder = null, int? maxDecimals = null)
    {
        // Optional parameters are left out when unset, but the offsets stay fixed so the frames
        // still line up.
        builder.OpenComponent<NumberInput>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        if (maxDecimals != null)
        {
            builder.AddComponentParameter(sequence + 2, "MaxDecimals", maxDecimals);
        }
        builder.AddComponentParameter(sequence + 3, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        if (placeholder != null)
        {
            builder.AddComponentParameter(sequence + 4, "Placeholder", placeholder);
        }
        builder.CloseComponent();
    }

    private static void AddStat(RenderTreeBuilder builder, int sequence, string cssClass, string title, string icon, object value)
    {
        // Uses sequence to sequence + 8; the icon takes offsets 4 to 6.
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "title", title);
        builder.AddAttribute(sequence + 3, CssScope);
        AddIcon(builder, sequence + 4, icon, 13);
        builder.AddContent(sequence + 7, " ");
        builder.AddContent(sequence + 8, value);
        builder.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        // Uses three sequence numbers: the component and its two parameters.
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// An element with its class, left open for its content.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string cssClass)
    {
        // Uses three sequence numbers; the caller adds content and closes the element.
        builder.OpenElement(sequence, element);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, CssScope);
    }

    private static void TextElement(RenderTreeBuilder builder, int sequence, string element, string cssClass, string text)
    {
        // Uses four sequence numbers: three for the opening and one for the text.
        OpenScoped(builder, sequence, element, cssClass);
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Label, unit and decimals of a value as ValueInfo resolves them.
    /// </summary>
    private sealed record ValueDisplay(string Label, string Unit, int Decimals);

    /// <summary>
    /// A notice's text and kind; the kind is "error", "warning" or anything else, and it becomes
    /// part of the CSS class.
    /// </summary>
    private sealed record Toast(string Text, string Kind);
}
