namespace Zalralix.Services;

public sealed partial class LiveImageSession
{
  /// <summary>
  /// One run of the stream: frames until it ends by itself or fails (true), or until it is cancelled because a command
  /// took the porter or the session is disposed (false).
  /// </summary>
  private async Task<bool> Stream(CancellationToken token)
  {
    var streaming = CancellationTokenSource.CreateLinkedTokenSource(token);
    lock (_streamingLock)
      _streaming = streaming;
    try
    {
      Publish(LiveImageState.WaitingForFrame);
      await foreach (var frame in _hub.StreamLiveImage(Device.Identifier, streaming.Token))
      {
        Frame = Zalralix.Helpers.ImageMime.DataUri(frame.Image);
        // the size is read from the picture's header; a frame that cannot be read keeps the last size
        if (SixLabors.ImageSharp.Image.Identify(frame.Image) is { } info)
          FrameSize = (info.Width, info.Height);
        // the shapes are read again only when the frame size changes; a failed read leaves none shown
        if (_overlayReadFor != FrameSize)
        {
          try
          {
            await ReadOverlay(FrameSize, streaming.Token);
          }
          catch (Exception exception) when (exception is not OperationCanceledException)
          {
            Overlay = null;
          }
        }
        if (_readsReadout && _readoutRead.IsCompleted && DateTimeOffset.UtcNow - _readoutReadAt >= ReadoutInterval)
        {
          _readoutReadAt = DateTimeOffset.UtcNow;
          long epoch;
          lock (_readoutLock)
            epoch = _readoutEpoch;
          _readoutRead = ReadReadout(epoch, streaming.Token);
        }
        if (State == LiveImageState.Live)
          Changed?.Invoke();
        else
          Publish(LiveImageState.Live);
      }
      return true;
    }
    catch (OperationCanceledException) when (streaming.IsCancellationRequested)
    {
      return false;
    }
    catch (Exception exception)
    {
      Publish(LiveImageState.Failed, failure: exception);
      return true;
    }
    finally
    {
      lock (_streamingLock)
        if (ReferenceEquals(_streaming, streaming))
          _streaming = null;
      streaming.Dispose();
    }
  }
}
