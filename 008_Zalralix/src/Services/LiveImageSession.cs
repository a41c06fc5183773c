namespace Zalralix.Services;

/// <summary>
/// The live image of one porter: the most recent frame, the overlay of device-drawn shapes on it,
/// the instrument's state, and whether the stream is running.
/// </summary>
public sealed partial class LiveImageSession : IAsyncDisposable
{
  private readonly IElementsHubService _hub;
  private readonly HubDeviceActivity _activity;
  private readonly CancellationTokenSource _dispose = new();
  private readonly Lock _streamingLock = new();
  private CancellationTokenSource? _streaming;
  private TaskCompletionSource _changed = NewSignal();
  private Task _loop = Task.CompletedTask;
  private (int Width, int Height)? _overlayReadFor;
  private readonly bool _readsReadout;
  private DateTimeOffset _readoutReadAt = DateTimeOffset.MinValue;
  private Task _readoutRead = Task.CompletedTask;
  private readonly Lock _readoutLock = new();
  private long _readoutEpoch;
  private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
  /// <summary>The least time between successive reads of the instrument's numbers.</summary>
  private static readonly TimeSpan ReadoutInterval = TimeSpan.FromMilliseconds(500);

  /// <summary>
  /// Create a session for the device. <paramref name="readsReadout"/> makes it also read the instrument's live
  /// measurement numbers each frame, so <see cref="Readout"/> presents them.
  /// </summary>
  public LiveImageSession(ElementsHubDevice device, IElementsHubService hub, HubDeviceActivity activity, bool readsReadout = false)
  {
    Device = device;
    _hub = hub;
    _activity = activity;
    _readsReadout = readsReadout;
  }

  public ElementsHubDevice Device { get; }

  /// <summary>Why the live image is not streaming right now; the way it is shown.</summary>
  public LiveImageStatus Status { get; private set; } = new(LiveImageState.Starting);

  public LiveImageState State => Status.State;

  public HubActivityKind? PausedFor => Status.PausedFor;

  public Exception? Failure => Status.Failure;

  /// <summary>The most recent frame, encoded as a data URL; <c>null</c> until one arrives.</summary>
  public string? Frame { get; private set; }

  public (int Width, int Height)? FrameSize { get; private set; }

  /// <summary>The shapes the device reports in the frame just received; nothing when it can read none.</summary>
  public ShapeOverlay? Overlay { get; private set; }

  /// <summary>The instrument's own live measurement for this frame; <c>null</c> until it has one, or always
  /// when the session does not read it.</summary>
  public ElementsHubLiveReadout? Readout { get; private set; }

  /// <summary>Raised, on whichever thread has just changed something, whenever the session does.</summary>
  public event Action? Changed;

  /// <summary>Start the stream; from here it is what keeps the porter busy, and stands down when another command needs it.</summary>
  public void Start()
  {
    // The handler is attached before the loop runs, so a command that starts immediately is not
    // missed.
    _activity.Changed += OnActivityChanged;
    _loop = Task.Run(Run);
  }

  public async ValueTask DisposeAsync()
  {
    // Unsubscribing first keeps a late activity change from touching _streaming or the signal
    // while the session is being torn down.
    _activity.Changed -= OnActivityChanged;
    // Cancelling ends Run's waits and the current stream, so awaiting _loop below finishes instead
    // of hanging.
    await _dispose.CancelAsync();
    try
    {
      await _loop;
    }
    catch (Exception exception)
    {
      // A failure in the loop is only logged here, so disposal always completes.
      Jalsavo.SeltaVex.Logger.RLog.Debug(exception, "Live image of {Device} ended with an error", Device.Identifier);
    }
    _dispose.Dispose();
  }

  private void OnActivityChanged(string deviceId)
  {
    // Only changes for this device matter, and none after disposal has begun, since the loop is
    // already ending.
    if (!string.Equals(deviceId, Device.Identifier, StringComparison.OrdinalIgnoreCase) || _dispose.IsCancellationRequested)
      return;
    // a command needs the porter: abort the frame it is waiting for rather than holding it over to the measurement
    if (_activity.IsBusy(deviceId))
      lock (_streamingLock)
        _streaming?.Cancel();
    // Swapping in a fresh signal before completing the old one wakes every wait taken on the old
    // task exactly once, while later waits take the new, uncompleted one.
    Interlocked.Exchange(ref _changed, NewSignal()).TrySetResult();
  }

  /// <summary>
  /// Continuations run asynchronously, so completing the signal inside OnActivityChanged never runs
  /// the loop on the thread raising the event.
  /// </summary>
  private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>The stream as a loop over the waits that decide when the next one should run.</summary>
  private async Task Run()
  {
    var token = _dispose.Token;
    try
    {
      while (!token.IsCancellationRequested)
      {
        // The signal is taken before checking activity, so a change that lands between the check
        // and the wait still completes this task and is not missed.
        var changed = Volatile.Read(ref _changed).Task;
        if (_activity.Of(Device.Identifier) is { } busyWith)
        {
          Publish(LiveImageState.Paused, busyWith);
          await changed.WaitAsync(token);
          continue;
        }
        var ended = await Stream(token);
        // a disposal, or another command taking the porter, is from outside; anything else stopped the stream and needs retrying
        if (token.IsCancellationRequested)
          break;
        // When the stream ended by itself it is retried after RetryDelay, or sooner if the
        // activity changes. When it was cancelled because a command took the porter, it waits for
        // the next change instead.
        if (ended)
          await Task.WhenAny(Task.Delay(RetryDelay, token), changed);
        else
          await changed.WaitAsync(token);
      }
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
  }

  /// <summary>Read the live-view shapes for a frame of the given size; nothing shown is right if they cannot be read.</summary>
  private async Task ReadOverlay((int Width, int Height)? frameSize, CancellationToken token)
  {
    Overlay = await _hub.GetLiveOverlay(Device.Identifier, token);
    // The size is recorded only after the read succeeds, so a failed read is attempted again for
    // the same size.
    _overlayReadFor = frameSize;
  }

  /// <summary>
  /// Read the instrument's live measurement numbers on their own pace, and only the newest ones. Results from an
  /// earlier stream are discarded; a failed read leaves the display as it was until the next, because a live display is
  /// re-sent in a fraction of a second anyway.
  /// </summary>
  private async Task ReadReadout(long epoch, CancellationToken token)
  {
    try
    {
      var readout = await _hub.GetLiveReadout(Device.Identifier, token);
      // A null readout keeps the previous one on display rather than clearing it.
      if (readout is null)
        return;
      lock (_readoutLock)
      {
        // a measurement started or finished while this was in flight: what it read is no longer of this image
        if (_readoutEpoch != epoch)
          return;
        Readout = readout;
      }
      Changed?.Invoke();
    }
    catch (Exception)
    {
      // the miss stays on whatever was read before; the next cadence has not run out yet, so this is
      // not retried straight away
    }
  }

  private void Publish(LiveImageState state, HubActivityKind? pausedFor = null, Exception? failure = null)
  {
    if (state != LiveImageState.Live)
    {
      lock (_readoutLock)
      {
        // Bumping the epoch under the same lock that ReadReadout checks means a readout still in
        // flight from before this change can never be published after it.
        _readoutEpoch++;
        Readout = null;
      }
      // Resetting the last read time lets the first frame after resuming read a readout straight
      // away rather than waiting out ReadoutInterval.
      _readoutReadAt = DateTimeOffset.MinValue;
    }
    Status = new LiveImageStatus(state, pausedFor, failure);
    Changed?.Invoke();
  }
}
