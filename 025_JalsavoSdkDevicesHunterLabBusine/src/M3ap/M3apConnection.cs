using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.Errors;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// An open serial port to one ColorFlex, speaking M3AP.
///
/// <para>The handshake is half-duplex, so at most one request is ever outstanding: <see cref="Request"/> holds a gate while it waits for
/// the response carrying its message number. Everything the port reports arrives on the port's own thread and goes through a single
/// <see cref="M3apFrameExtractor"/>.</para>
/// </summary>
internal sealed class M3apConnection : IDisposable
{
    private readonly SerialPort _port;
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private readonly Lock _pendingLock = new();
    private readonly M3apFrameExtractor _extractor = new();

    /// <summary>
    /// Message numbers run 1 to 7 and wrap.
    /// </summary>
    private int _nextMessageNumber = 1;
    private TaskCompletionSource<M3apFrame>? _pending;
    private int _pendingMessageNumber;
    private char _pendingType;

    private M3apConnection(SerialPort port)
    {
        _port = port;
        _port.DataReceived += OnDataReceived;
    }

    public string PortName => _port.PortName;

    public static M3apConnection Open(string portName)
    {
        var port = new SerialPort(portName, 38400, Parity.None, 8, StopBits.One)
        {
            // Latin-1 maps each byte to the character with the same code, so every received byte is reproduced exactly, which ASCII
            // would not do for bytes with the high bit set.
            Encoding = Encoding.Latin1,
            ReadBufferSize = 16 * 1024,
            WriteTimeout = 2000,
        };
        try
        {
            port.Open();
            port.DiscardInBuffer();
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            port.Dispose();
            throw new DeviceConnectException(ColorFlexErrorCodes.E100UnableToConnect,
                $"Unable to open {portName}: {exception.Message}", exception, ExceptionCategory.NotSupported);
        }
        return new M3apConnection(port);
    }

    /// <summary>
    /// Sends one request and returns the payload of its response.
    /// </summary>
    /// <exception cref="DeviceCommunicationException">The port failed, the instrument did not answer in time, or it refused the request.</exception>
    public async Task<string> Request(string payload, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            var messageNumber = _nextMessageNumber;
            // Cycles 1, 2, … 7, 1: for example 7 % 7 + 1 = 1 and 3 % 7 + 1 = 4.
            _nextMessageNumber = messageNumber % 7 + 1;

            // Continuations run asynchronously so completing the response on the port thread does
            // not run the caller's code on it.
            var pending = new TaskCompletionSource<M3apFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pendingLock)
            {
                // Set before writing, so a response arriving immediately after the write already
                // finds the request waiting.
                _pending = pending;
                _pendingMessageNumber = messageNumber;
                // The first character of the payload is the request type the response must echo;
                // an empty payload throws here.
                _pendingType = payload[0];
            }

            try
            {
                _port.Write(M3apFrame.Encode(payload, messageNumber));
            }
            catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
            {
                throw new DeviceCommunicationException(ColorFlexErrorCodes.E102CommunicationFailed,
                    $"Sending '{payload[0]}' to {PortName} failed: {exception.Message}", exception, ExceptionCategory.Device);
            }

            M3apFrame response;
            try
            {
                // A cancellation surfaces as OperationCanceledException and is not wrapped; the
                // finally block still clears the pending request.
                response = await pending.Task.WaitAsync(timeout, cancellationToken);
            }
            catch (TimeoutException exception)
            {
                throw new DeviceCommunicationException(ColorFlexErrorCodes.E103ResponseTimeout,
                    $"The instrument on {PortName} did not answer '{payload[0]}' within {timeout.TotalSeconds:0.#} s.", exception, ExceptionCategory.Timeout);
            }

            // An ENQ is the instrument's refusal; its error code is carried into the message.
            if (response.IsEnq)
            {
                throw new DeviceCommunicationException(ColorFlexErrorCodes.E105InstrumentRejectedCommand,
                    $"The instrument on {PortName} rejected '{payload[0]}' with error code {response.ErrorCode}.", ExceptionCategory.Device);
            }
            return response.Payload;
        }
        finally
        {
            // Cleared before the gate is released, so a late frame for a timed-out request cannot
            // complete the next one.
            lock (_pendingLock)
            {
                _pending = null;
            }
            _requestGate.Release();
        }
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Runs on the port's thread; a read failure is only logged, and the waiting request then
        // ends by its timeout.
        string received;
        try
        {
            received = _port.ReadExisting();
        }
        catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException)
        {
            RLog.Debug(exception, "Reading from {Port} failed.", PortName);
            return;
        }

        // The extractor keeps partial frames between events, so a frame split across two reads is
        // still assembled.
        foreach (var frame in _extractor.Append(received))
        {
            TaskCompletionSource<M3apFrame>? pending;
            bool answersRequest;
            lock (_pendingLock)
            {
                pending = _pending;
                // A frame answers the request when it carries its message number and either refuses it or echoes its type; an ENQ with
                // error code 0 is not taken as a refusal.
                answersRequest = frame is not null && frame.MessageNumber == _pendingMessageNumber
                    && (frame.IsEnq || frame.Payload.Length == 0 || frame.Payload[0] == _pendingType)
                    && !(frame.IsEnq && frame.ErrorCode == 0);
                // Cleared inside the lock so a duplicate response cannot complete the request
                // twice.
                if (pending is not null && answersRequest)
                {
                    _pending = null;
                }
            }
            if (pending is not null && answersRequest)
            {
                pending.TrySetResult(frame!);
                continue;
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribed first so no data event runs against a port being closed.
        _port.DataReceived -= OnDataReceived;
        try
        {
            if (_port.IsOpen)
            {
                _port.Close();
            }
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            RLog.Debug(exception, "Closing {Port} failed.", PortName);
        }
        _port.Dispose();
        _requestGate.Dispose();
    }
}
