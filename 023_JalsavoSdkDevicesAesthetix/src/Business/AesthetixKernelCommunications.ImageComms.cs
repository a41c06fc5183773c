/*
 * Runs the receive loop for the kernel's image socket and routes each received frame.
 * Wait_For_Image_Data reads the stream one byte at a time and assembles a frame: '!', an
 * identifier in angle brackets, a byte count in square brackets, exactly that many payload bytes,
 * then '\r'. On the '\r' it hands the identifier and payload to ProcessImageCommunicationsCommand.
 * That method stores measurement images into LastAesthetixResult through StoreImage and
 * StoreImageInList, and caches spec and aspec live-view frames under their locks for GetImage. The
 * loop runs on its own thread started by StartCommunications and ends when ImageCommsThreadActive
 * leaves Running or an exception escapes.
 */
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.SeltaVex.Services.Processes;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using System.Threading;
using System.Net.Sockets;
using Jalsavo.SeltaVex.Services.Network;
using System.Text;
using System.Text.RegularExpressions;


namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public partial class AesthetixKernelCommunications
{
    /// <summary>
    /// Matches every character that is not a digit, space or hyphen. The length text collected for
    /// a frame starts with '[', so stripping these leaves only the number: "[1234" becomes "1234".
    /// </summary>
    [GeneratedRegex("[^0-9 -]")]
    private static partial Regex DataLengthRegex();

    private Task Wait_For_Image_Data(Socket socket)
    {
        // These flags are the frame parser's state, and '!' clears them all, so every frame must
        // begin with '!'. The payload read fires only when all arrow and bracket flags are set and
        // the frame's payload has not yet been read.
        bool identifierLocated = false;
        bool dataLengthLocated = false;
        bool dataMatched = false;
        bool startArrowLocated = false;
        bool endArrowLocated = false;
        bool startBracketLocated = false;
        bool endBracketLocated = false;

        string dataLength = "";
        string identifier = "";

        try
        {
            ImageCommsThreadActive = CommsStatus.Running;

            // Single-byte buffer: each BeginReceive below reads exactly one header byte, so the
            // switch sees the stream character by character.
            StateObject identifierBuffer = new StateObject(1);
            // Starts empty, so a '\r' before any frame passes a zero-length payload. Each frame
            // replaces it with a buffer sized to that frame's declared length.
            StateObject databuffer = new StateObject(0);
            while (ImageCommsThreadActive == CommsStatus.Running)
            {
                // A readable socket whose peek returns 0 bytes has been closed by the kernel, so
                // communications are stopped without sending the stop command.
                if (socket.Poll(0, SelectMode.SelectRead))
                {
                    byte[] buff = new byte[1];
                    if (socket.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        StopCommunications(false);
                    }
                }
                // The wait has no timeout. The thread blocks until one byte arrives or the receive
                // is completed by the socket being shut down.
                IAsyncResult ar = socket.BeginReceive(identifierBuffer.SBuffer, 0, identifierBuffer.SBuffer.Length, SocketFlags.None, null, identifierBuffer);
                bool wait = ar.AsyncWaitHandle.WaitOne();
                if (wait)
                {
                    socket.EndReceive(ar);
                    switch ((char)identifierBuffer.SBuffer[0])
                    {
                        // Start of a new frame: all parser state and collected text are discarded,
                        // including any half-read frame.
                        case '!':
                            identifierLocated = true;
                            dataLengthLocated = false;
                            dataMatched = false;
                            startArrowLocated = false;
                            endArrowLocated = false;
                            startBracketLocated = false;
                            endBracketLocated = false;

                            dataLength = "";
                            identifier = "";
                            break;
                        // End of frame: the identifier and the payload read after ']' are
                        // dispatched. dataLengthLocated is set so the payload read below cannot
                        // run again for this frame.
                        case '\r':
                            dataLengthLocated = true;
                            identifierLocated = false;
                            string tempID = identifier;
                            byte[] tempBytes = databuffer.SBuffer;
                            ProcessImageCommunicationsCommand(tempID, tempBytes);
                            break;
                        // The '<' itself also reaches the identifier, because the append below
                        // runs after this case has set startArrowLocated.
                        case '<':
                            startArrowLocated = true;
                            break;
                        // The closing '>' is appended here explicitly, because the append below
                        // stops once endArrowLocated is true. A frame named sur_image thus yields
                        // "<sur_image>", the form that ProcessImageCommunicationsCommand matches.
                        case '>':
                            identifier += Encoding.UTF8.GetString(identifierBuffer.SBuffer, 0, 1);
                            endArrowLocated = true;
                            break;
                        // As with the arrows, '[' ends up at the front of dataLength while ']'
                        // does not. This is why the length text is filtered through
                        // DataLengthRegex before parsing.
                        case '[':
                            startBracketLocated = true;
                            break;
                        case ']':
                            endBracketLocated = true;
                            break;
                    }

                    // Collects every byte from '<' up to, but not including, '>'.
                    if (startArrowLocated && !endArrowLocated)
                    {
                        identifier += Encoding.UTF8.GetString(identifierBuffer.SBuffer, 0, 1);
                    }

                    // Length characters are collected only after a complete identifier; bytes
                    // between '>' and '[' are dropped.
                    if (startArrowLocated && endArrowLocated && startBracketLocated && !endBracketLocated)
                    {
                        dataLength += Encoding.UTF8.GetString(identifierBuffer.SBuffer, 0, 1);
                    }

                    // Fires on the same byte that sets endBracketLocated, so the payload must
                    // follow ']' immediately. The payload is read in bulk here, not through the
                    // one-byte switch, so control characters inside binary image data do not
                    // disturb the parser.
                    if (identifierLocated && startArrowLocated && endArrowLocated && startBracketLocated && endBracketLocated && !dataMatched && !dataLengthLocated)
                    {
                        try
                        {
                            // int.Parse throws on an empty string, on a value outside int range or
                            // on a leftover space or hyphen in the wrong place. A negative count
                            // fails when the buffer is allocated. In every such case the catch
                            // below drops the frame.
                            int expectedLength = int.Parse(DataLengthRegex().Replace(dataLength, ""));
                            int totalBytesRead = 0;
                            databuffer = new StateObject(expectedLength);

                            while (totalBytesRead < expectedLength)
                            {
                                // Reads into the rest of the buffer starting at totalBytesRead,
                                // because a large image can arrive in several chunks. For example,
                                // a 5000-byte payload delivered as 4096 and then 904 bytes takes
                                // two passes.
                                IAsyncResult dataReadArReceive = socket.BeginReceive(databuffer.SBuffer, totalBytesRead, expectedLength - totalBytesRead, SocketFlags.None, null, databuffer);
                                // Each chunk gets 3 seconds. A stall throws, and the catch
                                // abandons the frame instead of blocking the thread.
                                if (!dataReadArReceive.AsyncWaitHandle.WaitOne(3000, true))
                                    throw new TimeoutException();

                                int bytesRead = socket.EndReceive(dataReadArReceive);
                                // A receive of zero bytes means the peer closed the connection. It
                                // is turned into an exception so the catch resets the parser.
                                if (bytesRead == 0)
                                    throw new SocketException((int)SocketError.ConnectionReset);

                                totalBytesRead += bytesRead;
                            }

                            // Marks the payload as read so it is not read again before the closing
                            // '\r'.
                            dataMatched = true;
                        }
                        catch
                        {
                            // Any failure while reading a payload resets the parser to wait for
                            // the next '!'. Bytes already consumed are lost, and the loop keeps
                            // running.
                            identifierLocated = false;
                            dataLengthLocated = false;
                            dataMatched = false;
                            startArrowLocated = false;
                            endArrowLocated = false;
                            startBracketLocated = false;
                            endBracketLocated = false;
                            dataLength = "";
                            identifier = "";
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions outside the payload read, such as a receive on a closed socket, end the
            // thread.
            RLog.Warning(ex, "Error has caused Image Comms Thread to EXIT");
        }

        RLog.Info("Image Comms Thread EXIT");
        // StopCommunications spins on this value to learn that the thread has ended.
        ImageCommsThreadActive = CommsStatus.Stopped;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatches one completed frame by its lower-cased identifier. Measurement images are stored
    /// only while LastAesthetixResult holds both seven-entry sparkle lists. Live-view frames are
    /// handled regardless of any measurement.
    /// </summary>
    private void ProcessImageCommunicationsCommand(string identifier, byte[] input)
    {
        var result = LastAesthetixResult;
        // When no result exists, or either sparkle list does not have exactly seven entries,
        // measurement images are dropped without logging.
        if (result is { LedSparkleImages.Count: 7, LedSparkleOverlays.Count: 7 })
        {
            switch (identifier.ToLowerInvariant())
            {
                case "<scratch_image>":
                    StoreImage(nameof(AesthetixCompositeResultDto.ScratchImage), input);
                    break;
                case "<scratch_overlay>":
                    StoreImage(nameof(AesthetixCompositeResultDto.ScratchOverlay), input);
                    break;
                case "<scratch_horizontal>":
                    StoreImage(nameof(AesthetixCompositeResultDto.ScratchHorizontalOverlay), input);
                    break;
                case "<scratch_vertical>":
                    StoreImage(nameof(AesthetixCompositeResultDto.ScratchVerticalOverlay), input);
                    break;
                // Only some images carry crop margins and a millimetres-per-pixel scale.
                // StoreImage passes the margins to the PNG encoder and records both values as
                // metadata beside the raw bytes.
                case "<sur_image>":
                    StoreImage(nameof(AesthetixCompositeResultDto.SurfaceImage), input,
                        crop: new CropMargins(Left: 518, Right: 517, Top: 207, Bottom: 180),
                        millimetersPerPixel: 0.0091522);
                    break;
                case "<sparkle_albedo>":
                    StoreImage(nameof(AesthetixCompositeResultDto.SparkleAlbedoImage), input);
                    break;
                case "<sparkle_reduced_0>":
                case "<sparkle_reduced_1>":
                case "<sparkle_reduced_2>":
                case "<sparkle_reduced_3>":
                case "<sparkle_reduced_4>":
                case "<sparkle_reduced_5>":
                case "<sparkle_reduced_6>":
                    // The index is the digit just before the closing '>': for
                    // "<sparkle_reduced_3>", identifier[^2] is '3', and '3' - '0' gives 3. The
                    // case labels limit it to 0–6, matching the seven-entry lists.
                    StoreImageInList(nameof(AesthetixCompositeResultDto.LedSparkleImages), identifier[^2] - '0', input);
                    break;
                case "<sparkle_overlay_0>":
                case "<sparkle_overlay_1>":
                case "<sparkle_overlay_2>":
                case "<sparkle_overlay_3>":
                case "<sparkle_overlay_4>":
                case "<sparkle_overlay_5>":
                case "<sparkle_overlay_6>":
                    StoreImageInList(nameof(AesthetixCompositeResultDto.LedSparkleOverlays), identifier[^2] - '0', input);
                    break;
                case "<shade_image_0>":
                case "<shade_image_1>":
                case "<shade_image_2>":
                case "<shade_image_3>":
                case "<shade_image_4>":
                case "<shade_image_5>":
                    // Shade images also carry light-source metadata: a fixed 45° slant and a tilt
                    // looked up per index. AesthetixConstants.ShadeLightTiltDegrees therefore
                    // needs an entry for each index 0–5.
                    var shadeIndex = identifier[^2] - '0';
                    StoreImageInList(nameof(AesthetixCompositeResultDto.LedShadeImages), shadeIndex, input,
                        new()
                        {
                            SlantDegrees = 45, TiltDegrees = AesthetixConstants.ShadeLightTiltDegrees[shadeIndex]
                        },
                        0.0091522);
                    break;
                case "<shape_image>":
                    // Shape and HDR images are kept as raw bytes, not PNG. The FINISHED handler
                    // turns them into 3D plot data.
                    result.ShapeImageOriginal = input;
                    break;
                case "<cell_overlay>":
                    StoreImage(nameof(AesthetixCompositeResultDto.CellOverlay), input);
                    break;
                case "<hdr_image>":
                    result.HdrImageOriginal = input;
                    break;
                case "<waviness_image>":
                    StoreImage(nameof(AesthetixCompositeResultDto.WavinessImage), input,
                        crop: new CropMargins(Left: 0, Right: 0, Top: 0, Bottom: 1100),
                        millimetersPerPixel: 0.0091522);
                    break;
                case "<spot_image>":
                    StoreImage(nameof(AesthetixCompositeResultDto.SpotImage), input,
                        crop: new CropMargins(Left: 0, Right: 0, Top: 850, Bottom: 250),
                        millimetersPerPixel: 0.0091522);
                    break;
                case "<cross_cut_image>":
                    StoreImage(nameof(AesthetixCompositeResultDto.CrossCutImage), input);
                    break;
                case "<cc_full_overlay>":
                    StoreImage(nameof(AesthetixCompositeResultDto.CrossCutFullOverlay), input);
                    break;
                case "<cc_found_overlay>":
                    StoreImage(nameof(AesthetixCompositeResultDto.CrossCutFoundOverlay), input);
                    break;
            }
        }

        // Live-view frames are raw camera frames prefixed with a small packed
        // header (see AesthetixImageCodec).
        // Cache them per source so GetImage can serve a snapshot on demand.
        switch (identifier.ToLowerInvariant())
        {
            // A frame whose header cannot be parsed is logged and not cached, so GetImage keeps
            // serving the previous frame until it ages out.
            case "<spec_image>":
                if (!AesthetixImageCodec.TryParseHeader(input, out var specFrame))
                {
                    RLog.Warning("Spec image frame has an invalid header ({length} bytes).", input.Length);
                    break;
                }

                // Frame, size and timestamp change together under the lock, so GetImage never
                // pairs a new frame with an old size or time.
                lock (_specLock)
                {
                    _specImageLastFrame = input;
                    _specImageWidth = specFrame.Width;
                    _specImageHeight = specFrame.Height;
                    _specImageLastUpdateTime = DateTimeOffset.UtcNow;
                }

                // Set outside the lock on every cached frame, so a consumer can poll it to learn
                // that a new frame has arrived.
                IsSpecImageUpdated = true;
                break;
            case "<aspec_image>":
                if (!AesthetixImageCodec.TryParseHeader(input, out var aspecFrame))
                {
                    RLog.Warning("Aspec image frame has an invalid header ({length} bytes).", input.Length);
                    break;
                }

                lock (_aspecLock)
                {
                    _aspecImageLastFrame = input;
                    _aspecImageWidth = aspecFrame.Width;
                    _aspecImageHeight = aspecFrame.Height;
                    _aspecImageLastUpdateTime = DateTimeOffset.UtcNow;
                }

                IsAspecImageUpdated = true;
                break;
        }

        Task.FromResult(0);
    }
}
