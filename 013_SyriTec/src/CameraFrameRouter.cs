/*
 * Keeps per-camera state in a weak table: each camera's frame handlers, plus the stop and
 * completion signals of its current acquisition. Deliver fans each frame out to the handlers.
 * BeginAcquisition gives the acquisition loop a token and a completion callback. RequestStop
 * cancels that token, then waits until the loop calls Complete.
 */
using System.Runtime.CompilerServices;

namespace SyriTec;

/// <summary>
/// Owns frame-subscriber routing and acquisition-stop coordination.
/// </summary>
public sealed class CameraFrameRouter
{
    private sealed class CameraState
    {
        public IdsCameraService.FrameReceivedHandler? Handlers;
        public CancellationTokenSource? Stop;
        public TaskCompletionSource<bool>? Finished;
    }

    public sealed class AcquisitionRun
    {
        private readonly Action _complete;

        public AcquisitionRun(CancellationToken token, Action complete)
        {
            Token = token;
            _complete = complete;
        }

        public CancellationToken Token { get; }

        /// <summary>
        /// Repeated calls do no harm because the callback uses TrySetResult.
        /// </summary>
        public void Complete() => _complete();
    }

    private readonly Lock _lock = new();
    /// <summary>
    /// Weak keys let an entry disappear along with its camera, with no explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<CameraContainer, CameraState> _cameras = [];

    public void Subscribe(CameraContainer camera, IdsCameraService.FrameReceivedHandler handler)
    {
        lock (_lock)
        {
            _cameras.GetOrCreateValue(camera).Handlers += handler;
        }
    }

    public void Unsubscribe(CameraContainer camera, IdsCameraService.FrameReceivedHandler handler)
    {
        lock (_lock)
        {
            if (_cameras.TryGetValue(camera, out var state))
                state.Handlers -= handler;
        }
    }

    public void Deliver(CameraContainer camera, byte[] frame)
    {
        IdsCameraService.FrameReceivedHandler? handlers;
        lock (_lock)
            handlers = _cameras.TryGetValue(camera, out var state) ? state.Handlers : null;
        handlers?.Invoke(camera, frame);
    }

    public AcquisitionRun BeginAcquisition(CameraContainer camera)
    {
        var cancellation = new CancellationTokenSource();
        // Asynchronous continuations keep RequestStop's awaiter from resuming on the thread that
        // calls Complete.
        var finished = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            var state = _cameras.GetOrCreateValue(camera);
            // Each new run replaces the earlier run's signals, so RequestStop targets only the
            // newest run.
            state.Stop = cancellation;
            state.Finished = finished;
        }

        return new AcquisitionRun(
            cancellation.Token,
            () => finished.TrySetResult(true));
    }

    public async Task RequestStop(CameraContainer camera)
    {
        TaskCompletionSource<bool>? finished;
        CancellationTokenSource? stop;
        lock (_lock)
        {
            if (!_cameras.TryGetValue(camera, out var state))
                return;
            stop = state.Stop;
            finished = state.Finished;
        }

        if (stop != null)
            await stop.CancelAsync();
        // This returns only once the loop has called Complete on its run.
        if (finished != null)
            await finished.Task;
    }
}
