using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

public partial class LivePane : IAsyncDisposable
{
	[Parameter, EditorRequired]
	public ElementsHubDevice Device { get; set; } = null!;

	/// <summary>True when the tab runs imaging with a readout tool: the pane then reads the widget it starts
	/// itself, and follows those regions, the tared-not-run badge included.</summary>
	[Parameter]
	public bool ReadsReadout { get; set; }

	[Inject] private IStringLocalizer<Global> L { get; set; } = null!;
	[Inject] private HubDeviceActivity Activity { get; set; } = null!;
	[Inject] private IElementsHubService Hub { get; set; } = null!;

	private readonly HashSet<string> _hiddenGroups = new();
	private readonly HashSet<string> _selectedShapes = new();
	private readonly SemaphoreSlim _switching = new(1, 1);
	private LiveImageSession? _session;
	private bool _sessionReadsReadout;
	private LiveControls? _controls;
	private int _controlsShown;
	private CancellationTokenSource _controlsLoad = new();

	protected override async Task OnParametersSetAsync()
	{
		// The shortcut runs before the semaphore, so a kept session never waits on a switch in
		// progress. A null session never compares equal to a device identifier, so the first
		// render always starts one.
		if (KeepsSession(string.Equals(Device.Identifier, _session?.Device.Identifier, StringComparison.OrdinalIgnoreCase),
		                 _sessionReadsReadout, ReadsReadout))
			return;

		await _switching.WaitAsync();
		try
		{
			await EndSession();
			_hiddenGroups.Clear();
			_selectedShapes.Clear();
			_session = new LiveImageSession(Device, Hub, Activity, ReadsReadout);
			_sessionReadsReadout = ReadsReadout;
			_session.Changed += OnSessionChanged;
			_session.Start();
			LoadControls();
		}
		finally { _switching.Release(); }
	}

	/// <summary>Whether the pane keeps its session when a parameter changes. Dropping the readout's widget must
	/// not tear the whole session down and rebuild it, or the panes would flicker out and back.</summary>
	public static bool KeepsSession(bool sameDevice, bool sessionReadsReadout, bool readsReadout) =>
		sameDevice && (sessionReadsReadout || !readsReadout);

	private void ShapesClicked(ShapeClick click) => Select(_selectedShapes, click);

	/// <summary>
	/// Click semantics on the live view: a plain click selects the shapes under it (the set behind the pointer when
	/// they overlap), shift adds them to the selection, a second plain click on a selection that already equals
	/// the shapes under the pointer clears it. Matching on the whole set, not its top registrant, so overlapping
	/// shapes can all be deselected. Exposed so it can be tested without a browser.
	/// </summary>
	public static void Select(ISet<string> selected, ShapeClick click)
	{
		// A plain click whose shapes exactly match the current selection clears it; an empty click
		// with an empty selection also matches and clears.
		if (!click.Shift && selected.SetEquals(click.Shapes.Select(ShapeOverlays.Key)))
			selected.Clear();
		else
			ShapeOverlays.Select(selected, click.Shapes, click.Shift);
	}

	/// <summary>
	/// Reads the instrument's controls on the loader, and applies what came back only if this pane is still
	/// showing that instrument. A slow read must not paint the next instrument's disabled row onto this one, and
	/// a load left behind when the pane moves on must not repaint the old device's row over the new one.
	/// </summary>
	private void LoadControls()
	{
		// Cancelling the previous token is what makes its pending apply step below return early
		// instead of assigning a stale controls object.
		_controlsLoad.Cancel();
		_controlsLoad = new CancellationTokenSource();
		var controls = new LiveControls(Hub, Device.Identifier);
		// The row is hidden until the new load lands, so the old instrument's values are never
		// shown against the new device.
		_controls = null;
		var token = _controlsLoad.Token;

		_ = Task.Run(async () =>
		{
			await controls.Load(token);
			await InvokeAsync(() =>
			{
				// Checked on the renderer's thread, where the token's source is swapped, so a load
				// superseded after finishing its read still drops its result.
				if (token.IsCancellationRequested)
					return;
				_controls = controls;
				StateHasChanged();
			});
		}, token);
	}

	private bool Busy => Activity.IsBusy(Device.Identifier);

	private Task ExposureChanged(ChangeEventArgs e) =>
		Apply(e, (controls, value, token) => controls.SetExposure(exposureMs: value, cancellationToken: token));

	private Task GainChanged(ChangeEventArgs e) =>
		Apply(e, (controls, value, token) => controls.SetExposure(gainDb: value, cancellationToken: token));

	private async Task Apply(ChangeEventArgs e, Func<LiveControls, double, CancellationToken, Task<bool>> set)
	{
		var controls = _controls;
		if (controls == null)
			return;

		// A box that can't be parsed is not a number to send, and an unapplied value is not an updated one.
		if (ParseInvariant(e.Value) is not { } value || !await set(controls, value, _controlsLoad.Token))
			_controlsShown++;
	}

	private async Task AutoStretchChanged(ChangeEventArgs e)
	{
		var controls = _controls;
		if (controls == null || !await controls.SetAutoStretch(e.Value is true, _controlsLoad.Token))
			_controlsShown++;
	}

	/// <summary>An invariant-culture form of the value, so a bound box can be parsed back with it on any locale.</summary>
	private static string Invariant(double? value) => value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "";

	private static double? ParseInvariant(object? value) =>
		double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float,
		                System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;

	private static string Format(ElementsHubLiveReadoutValue value)
	{
		if (value.Value is not { } number)
			return "-";

		// Decimals outside 0..6 are clamped, so a readout asking for 9 shows "F6". Unlike the
		// input boxes, the readout is display-only and uses the current culture.
		return $"{number.ToString("F" + Math.Clamp(value.Decimals, 0, 6), System.Globalization.CultureInfo.CurrentCulture)}" +
		       (value.Unit is { } unit ? $" {unit}" : "");
	}

	private void OnSessionChanged()
	{
		// The session raises this from its loop, off the renderer's thread.
		_ = InvokeAsync(StateHasChanged);
	}

	private async Task EndSession()
	{
		if (_session == null)
			return;

		// The field is cleared before awaiting disposal, so renders during the await see no
		// session rather than one being torn down.
		var session = _session;
		_session = null;
		// Unsubscribing first keeps a late change event from scheduling a render for a session
		// that is already gone.
		session.Changed -= OnSessionChanged;
		await session.DisposeAsync();
	}

	/// <summary>Live on the whole frame: the overlay came back without any regions.</summary>
	private bool NotTared => _session?.Overlay?.Shapes is { Count: 0 };

	private string StatusClass(LiveImageStatus? status) => status?.State switch
	{
		LiveImageState.Live => NotTared ? "untared" : "",
		LiveImageState.Paused => "paused",
		LiveImageState.Failed => "failed",
		_ => ""
	};

	private string StatusIcon(LiveImageStatus? status) => status?.State switch
	{
		LiveImageState.Live => NotTared ? "circle-alert" : "radio",
		LiveImageState.Paused => "pause",
		_ => "circle-x"
	};

	private string StatusText(LiveImageStatus? status) => status?.State switch
	{
		null or LiveImageState.Starting => L["Starting live image..."],
		LiveImageState.WaitingForFrame => L["Waiting for the instrument's first frame..."],
		LiveImageState.Live => NotTared ? L["Live - not tared: whole frame, no regions"] : L["Live"],
		LiveImageState.Paused => status!.PausedFor switch
		{
			HubActivityKind.Measuring => L["Paused - measuring"],
			HubActivityKind.Correcting => L["Paused - taring"],
			_ => L["Paused - calibrating"]
		},
		_ => L["Live image unavailable: {0}", status!.Failure is { } failure ? ElementsHubErrors.Describe(failure, L).Text : ""]
	};

	public async ValueTask DisposeAsync()
	{
		// Cancelled before waiting on the semaphore, so a controls load still running cannot apply
		// after the pane is disposed.
		_controlsLoad.Cancel();

		await _switching.WaitAsync();
		try { await EndSession(); }
		finally { _switching.Release(); }
	}
}
