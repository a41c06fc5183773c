/*
 * Manages a TCP link to a measuring device over two sockets: a main socket that carries framed
 * binary command packets and an image socket that carries tagged text-and-blob messages.
 * StartCommunications resolves the device's host name, connects both sockets and starts one
 * receive loop per socket. Each loop runs while its CommsStatus field is Running and passes
 * complete messages to a command tree. The trees update shared state and raise events through
 * property setters, so curvature maps, result images and map data that arrive on the image socket
 * are folded into the result when the later measurement response arrives on the main socket.
 * Sending needs both loops Running; Stop_Communications sets Stopping, closes the sockets and
 * waits for each loop to write Stopped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using SOLLERA_Comms_Wrapper;
using Jalsavo.SolleraNetBase.Logger;
using Jalsavo.Sdk.Devices.Tams.Business.Converters;
using Jalsavo.Sdk.Devices.Tams.Models;
using Jalsavo.Sdk.Devices.Tams.Models.Structures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.SolleraNetBase.Events;
using Jalsavo.SolleraNetBase.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Helpers;
using Jalsavo.Sdk.Devices.Business.Models;

namespace Jalsavo.Sdk.Devices.Tams.Business;

#pragma warning disable CA1031 // Do not catch general exception types. Fault-tolerant communication loop: By design
public partial class TamsCommunication
{
	#region Public members

	/// <summary>
	/// Filled from the &lt;Img_Width&gt;, &lt;Img_Height&gt; and &lt;Int_Time&gt; image-socket
	/// messages; its width and height size the PNG encoding of camera frames and decide whether a
	/// payload is treated as a camera image in EncodeGreyImage.
	/// </summary>
	public readonly ImageProperties TamsImageProperties = new();
	/// <summary>
	/// Each receive loop sets its own status to Running on entry and to Stopped on exit;
	/// Stop_Communications sets Stopping and then spins on these fields, and both Send_Data
	/// overloads refuse to send unless both are Running.
	/// </summary>
	public CommsStatus MainCommsThreadActive = CommsStatus.Stopped;
	public CommsStatus ImageCommsThreadActive = CommsStatus.Stopped;
	/// <summary>
	/// The measurement being assembled across several main-socket packets: GRAB_IMAGES replaces it,
	/// a STATUS subtype fills Project, and an algorithm subtype fills Init and ResultData before
	/// conversion.
	/// </summary>
	private MeasurementResultPacket _packet = new();
	private int _partIndex;

	/// <summary>
	/// Written by StartCommunications from the DNS lookup and read again by Send_Data as the
	/// destination address, so it must be set before any command is sent.
	/// </summary>
	public static string TamsAddress = "";
	public static string Hostname = "";
	/// <summary>
	/// Read only when StartCommunications builds its endpoints, so a changed port takes effect on
	/// the next start.
	/// </summary>
	public static int TamsMainPort = 26000;
	public static int TamsImagePort = 25000;

	#endregion

	/// <summary>
	/// Execute one-time instance registrations, required for the current instance
	/// </summary>
	public static ILifecycle Lifecycle
	{
		// Only the first assignment is kept; reading Instance here creates the singleton if
		// needed, and its LifecycleShutdown is subscribed exactly once.
		set
		{
			if (_lifecycle != null) return;

			_lifecycle = value;
			_lifecycle.Shutdown += Instance.LifecycleShutdown;
		}
	}

	#region Lifecycle and instance

	/// <summary>
	/// Cleanly stop communications and ensure a stuck Jalsavo.Sdk.Devices.Tams.exe is not left behind
	/// </summary>
	private async Task LifecycleShutdown(object sender, EventArgs e)
	{
		// Stops communications with a device stop command, then waits up to 20 seconds for
		// TamsProcess to exit before killing it. When TamsProcess is null the wait condition stays
		// false, so the full 20 seconds pass and the Kill call is skipped.
		Console.WriteLine(@"Lifecycle Shutdown");
		await Stop_Communications(true);
		if (!SpinWait.SpinUntil(() => TamsProcess?.HasExited ?? false, 20000))
		{
			TamsProcess?.Kill();
		}

		await Task.Delay(1000);
	}

	/// <summary>
	/// Singleton instance
	/// </summary> 
	public static TamsCommunication Instance
	{
		get
		{
			// The lock makes the lazy creation atomic, so concurrent first calls from the receive
			// threads and the caller still yield one shared instance.
			using (_lock.EnterScope())
			{
				return _instance ??= new TamsCommunication();
			}
		}
	}

	#endregion Lifecycle and instance

	#region Raised events

	/// <summary>
	/// Raised when the current algorithm is updated
	/// </summary>
	public event EventHandler<string> AlgorithmUpdated;

	/// <summary>
	/// Raised when device sends data with 36, 37 or 21 strings on gui message
	/// </summary>
	public event EventHandler<string> GuiMessageReceived;

	/// <summary>
	/// Raised when DeviceBusy is updated
	/// </summary>
	public event EventHandler DeviceBusyUpdated;

	/// <summary>
	/// Raised when a measurement is received
	/// </summary>
	public event EventHandler MeasurementReceivedUpdated;

	/// <summary>
	/// Raised when a database serach result is received
	/// </summary>
	public event EventHandler DatabaseReceivedUpdated;

	/// <summary>
	/// Raised when overhead light state is updated
	/// </summary>
	public event EventHandler LedStateUpdated;

	/// <summary>
	/// Raised when an image is updated
	/// </summary>
	public event EventHandler ImageUpdated;

	#endregion

	#region Private members

	private static TamsCommunication _instance;
	private static ILifecycle _lifecycle;
	/// <summary>
	/// Static map plot data built from the &lt;Alt_Map&gt; message; the next algorithm measurement
	/// response stamps its AlgoType and attaches this same object to the result.
	/// </summary>
	private static _3DPlotData _tamsMapProperties;
	private static readonly Lock _lock = new();
	/// <summary>
	/// Backing field for ImageLastFrame, whose setter raises ImageUpdated.
	/// </summary>
	private byte[] _imageLastFrame;
    /// <summary>
    /// Payloads for &lt;Img_Result&gt;, &lt;CurvX_Map&gt; and &lt;CurvY_Map&gt;; they are held here
    /// until a measurement response on the main socket encodes them into LastTamsResult.
    /// </summary>
    private byte[] _resultImage;
    private byte[] _curvatureXMapImage;
    private byte[] _curvatureYMapImage;
    private const string _surfaceType = "cc";
	private string _algorithm;
    /// <summary>
    /// Null until &lt;Map_Height&gt; and &lt;Map_Width&gt; arrive; both are needed to decode
    /// &lt;Alt_Map&gt; and to recognise map-sized payloads in CurvatureStandardDeviation and
    /// EncodeGreyImage.
    /// </summary>
    private int? _mapRows;
    private int? _mapColumns;
    /// <summary>
    /// Autofocus reports arrive as a pair of responses; the first sets _autoFocusStarted and the
    /// second moves the state to _autoFocusCompleted.
    /// </summary>
    private bool _autoFocusStarted;
	private bool _autoFocusCompleted;
	/// <summary>
	/// Each flag is set by the image command tree when its payload arrives and cleared by the
	/// measurement response that consumes it, so one payload is attached to at most one result.
	/// </summary>
	private bool _mapReceived;
	private bool _imageReceived;
    private bool _curvatureXImageReceived;
    private bool _curvatureYImageReceived;
    private bool _deviceBusy;
	private bool _ledState;
	private bool _measurementReceived;
    private bool _databaseReceived;
    private Socket _mainSocket;
	private Socket _imageSocket;

    #endregion

    #region Public Methods

    /// <summary>
    /// Establish main and image thread comms with the TAMS device
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <returns></returns>
    public Task<bool> StartCommunications(string serialNumber)
	{
		try
		{
			// The serial number becomes a ".local" host name, which is resolved through the system
			// resolver; only an IPv4 address is used.
			string hostname = serialNumber + ".local";

			RLog.Info("[TAMS] Resolving host: '{hostname}'", hostname);

			// First throws when the host has no IPv4 address; the outer catch then logs the error
			// and returns false.
			TamsAddress = Dns.GetHostEntry(hostname)
				.AddressList
				.First(addr => addr.AddressFamily == AddressFamily.InterNetwork)
				.ToString();

			RLog.Info("[TAMS] Resolved IP: '{address}'", TamsAddress);

			RLog.Info("[TAMS] Start Communications. IP: '{address}', main port: '{mainport}', image port: '{imageport}' ...", TamsAddress, TamsMainPort, TamsImagePort);

			var ipv4MainEndPoint = new IPEndPoint(IPAddress.Parse(TamsAddress), TamsMainPort);
			var ipv4ImageEndPoint = new IPEndPoint(IPAddress.Parse(TamsAddress), TamsImagePort);

			_mainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_imageSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			RLog.Info("[TAMS] Attempting to connect main socket to '{endpoint}'", ipv4MainEndPoint);
			// Both connects are started before either wait, so the two attempts overlap instead of
			// running one after the other.
			var result = _mainSocket.BeginConnect(ipv4MainEndPoint, null, null);

			RLog.Info("[TAMS] Attempting to connect image socket to '{endpoint}'", ipv4ImageEndPoint);
			var imageResult = _imageSocket.BeginConnect(ipv4ImageEndPoint, null, null);

			// The WaitOne results are not checked; EndConnect below waits for each attempt to
			// finish and throws if it failed, which is how failure is detected.
			result.AsyncWaitHandle.WaitOne(5000, true);
			imageResult.AsyncWaitHandle.WaitOne(5000, true);

			// Cleared here so errors from an earlier start do not outlive a successful reconnect.
			MainSocketErrorStatus = null;
			ImageSocketErrorStatus = null;

			try
			{
				_mainSocket.EndConnect(result);
				RLog.Info("[TAMS] Main socket connected successfully.");
			}
			catch (Exception ex)
			{
				MainSocketErrorStatus = ex;
				RLog.Error(ex, "[TAMS] Main socket connection failed.");
			}

			// A loop is started for each socket that did connect, so one loop may be running even
			// when the method returns false because the other socket failed.
			if (_mainSocket.Connected)
			{
				RLog.Info("[TAMS] Starting main data thread.");
				// The loop writes Running itself once it starts, so a Send_Data call made right
				// after this method returns can still be refused until the thread is up.
				AsyncHelper.RunInThread(() => Wait_For_Main_Data(_mainSocket));
			}

			try
			{
				_imageSocket.EndConnect(imageResult);
				RLog.Info("[TAMS] Image socket connected successfully.");
			}
			catch (Exception ex)
			{
				ImageSocketErrorStatus = ex;
				RLog.Error(ex, "[TAMS] Image socket connection failed.");
			}

			if (_imageSocket.Connected)
			{
				RLog.Info("[TAMS] Starting image data thread.");
				AsyncHelper.RunInThread(() => Wait_For_Image_Data(_imageSocket));
			}

			if (MainSocketErrorStatus != null || ImageSocketErrorStatus != null)
			{

				if (MainSocketErrorStatus != null)
				{
					RLog.Error(MainSocketErrorStatus, "[TAMS] MainSocket communication start failed.");
				}

				if (ImageSocketErrorStatus != null)
				{
					RLog.Error(ImageSocketErrorStatus, "[TAMS] ImageSocket communication start failed.");
				}
				RLog.Info("[TAMS] StartCommunications returning false due to socket error.");
				// The whole method runs synchronously and returns an already completed task, so
				// the caller is blocked for the DNS lookup and the connect waits.
				return Task.FromResult(false);
			}

			RLog.Info("[TAMS] StartCommunication Success");
			return Task.FromResult(true);
		}
		catch (Exception ex)
		{
			RLog.Error(ex, "[TAMS] StartCommunication massively failed.");
			RLog.Info("[TAMS] StartCommunications returning false due to exception.");
			return Task.FromResult(false);
		}
	}


	/// <summary>
	/// Stop communications asynchronously
	/// </summary>
	/// <param name="shutdown"></param>
	/// <returns></returns>
	public async Task Stop_Communications(bool shutdown)
	{

		// The work runs on a separate thread and is awaited, so the spin-waits below do not block
		// the caller's thread.
		await AsyncHelper.RunInThread(() =>
		{

			// The stop command has to be sent before either status leaves Running, because
			// Send_Data refuses to send once a loop is no longer Running.
			RLog.Info($"Stopping TAMS communication. " +
					  $"Shutdown: {shutdown}, " +
					  $"IP: {TamsAddress}, " +
					  $"main port: {TamsMainPort}, " +
					  $"image port: {TamsImagePort} ...");

			//Send shutdown command to device
			if (shutdown) Send_Data(COMMAND.SYSTEM_REQUEST, SUBTYPE.STOP, "");

			//Initiate communications shutdown if still active

			if (_mainSocket is { Connected: true })
			{
				// Stopping is set before the socket is shut down, so when the blocked receive
				// returns the loop's while condition fails and the loop exits. It then writes
				// Stopped, which the spin-waits below wait for.
				MainCommsThreadActive = CommsStatus.Stopping;
				_mainSocket.Shutdown(SocketShutdown.Both);
				_mainSocket.Disconnect(false);
			}

			if (_imageSocket is { Connected: true })
			{
				ImageCommsThreadActive = CommsStatus.Stopping;
				_imageSocket.Shutdown(SocketShutdown.Both);
				_imageSocket.Disconnect(false);
			}

			//Ensure threads have exited
			SpinWait.SpinUntil(() => MainCommsThreadActive == CommsStatus.Stopped, 60000);
			// Each wait gives up after 60 seconds and the method completes anyway; a loop that
			// already exited, or never started, leaves its status at Stopped and does not delay
			// the stop.
			SpinWait.SpinUntil(() => ImageCommsThreadActive == CommsStatus.Stopped, 60000);

			RLog.Info("TAMS communication stopped.");
		});
	}

	#endregion

	#region Helper Methods

	/// <summary>
	/// Parses a dotted IPv4 string into four bytes and reads them as one Int32 in machine byte
	/// order. On a little-endian machine the parts a.b.c.d give a + b·256 + c·65536 + d·16777216,
	/// which is negative when d is 128 or more. Fewer than four parts makes BitConverter throw, any
	/// part above 255 makes byte.Parse throw, and extra parts beyond four are ignored.
	/// </summary>
	private static int IpStringToIntConverter(string ipAddress)
	{
		var stringArray = ipAddress.Split('.');
		var byteArray = new byte[stringArray.Length];
		var i = 0;
		foreach (var stresult in stringArray)
		{
			byteArray[i] = byte.Parse(stresult);
			i++;
		}

		return BitConverter.ToInt32(byteArray, 0);
	}

	#endregion

	#region Main And Image Thread Methods

	private Task Wait_For_Main_Data(Socket socket)
	{
		try
		{
			// An unbound socket throws here; the outer catch stops communications and the status
			// ends at Stopped.
			if (socket.LocalEndPoint == null) throw new Exception(@"Socket cannot be null");
			RLog.Info(@"TAMS Main Communications Thread Starting");
			MainCommsThreadActive = CommsStatus.Running;
			var dataBuffer = new List<byte>();

			while (MainCommsThreadActive == CommsStatus.Running)
			{
				//Check if socket was closed
				if (socket.Poll(0, SelectMode.SelectRead))
				{
					var byteArray = new byte[1];
					if (socket.Receive(byteArray, SocketFlags.Peek) == 0)
					{
						RLog.Warning("[TAMS] Main socket closed by remote device. Initiating Comms shutdown.");
						Stop_Communications(false);
					}
				}

				//Read socket data in a loop until all is retrieved
				var so = new StateObject(socket.Available);
				// The buffer is sized to the bytes already queued on the socket, so each pass
				// receives what has arrived so far and feeds it to the decoder.
				var r = socket.BeginReceive(so.SBuffer, 0, so.SBuffer.Length, SocketFlags.None, null, so);

				if (r.AsyncWaitHandle.WaitOne() && socket.EndReceive(r) != 0)
				{
					// The local IPv4 address, packed into an int, is passed to the packet parser
					// together with the decoded frame.
					var crcaddress = IpStringToIntConverter(((IPEndPoint)socket.LocalEndPoint).Address.ToString());

					// The decoder writes into this scratch buffer, which is one byte shorter than
					// the wrapper's reported frame buffer size.
					var tempbytes = new byte[SOLLERA_Comms_Wrapper.Comunications_Wrapper.Get_Kiss_Buffer_Size() - 1];
					unsafe
					{
						fixed (byte* bptr = tempbytes)
						{
							foreach (byte byt in so.SBuffer)
							{
								*bptr = byt;
								//decode KISS message
								int bytesdecoded = SOLLERA_Comms_Wrapper.Comunications_Wrapper.Decode_Message(bptr, 1);

								//Not enough data this round wait for next
								if (bytesdecoded == -1)
								{
									// When the decoder reports -1, the whole scratch buffer is
									// saved into dataBuffer and the same byte is fed again, so a
									// frame longer than the scratch buffer is assembled across
									// several rounds.
									dataBuffer.AddRange(tempbytes);
									*bptr = byt;
									bytesdecoded = SOLLERA_Comms_Wrapper.Comunications_Wrapper.Decode_Message(bptr, 1);
								}

								if (bytesdecoded != 0)
								{
									// A nonzero result is the decoded frame length; only the part
									// not yet saved is appended. For example, after one -1 round
									// saved N bytes and a decoded length of N + 20, the first 20
									// scratch bytes complete the frame.
									dataBuffer.AddRange(tempbytes.Take(bytesdecoded - dataBuffer.Count));

									var newPacket = new ROI_Packet();
									fixed (void* packetPtr = dataBuffer.ToArray())
									{
										// The parser fills the ROI_Packet header from the
										// assembled frame, which is pinned for the call.
										SOLLERA_Comms_Wrapper.Comunications_Wrapper.Parse_TCP_IP_Commands((byte*)packetPtr, crcaddress, &newPacket, bytesdecoded);
									}

									// Removes the header bytes at the start (the struct size minus
									// its trailing crc field) and the 4 crc bytes at the end,
									// leaving only the payload for the command tree.
									dataBuffer.RemoveRange(0, sizeof(ROI_Packet) - 4);
									dataBuffer.RemoveRange(dataBuffer.Count - 4, 4);

									// The packet and a copy of the payload are taken into locals
									// before dataBuffer is cleared and reused, so the handler on
									// the other thread gets stable data.
									var inputPacket = newPacket;
									var inputBytes = dataBuffer.ToArray();
									// Each packet is handled off the receive loop, so decoding
									// continues while the handler runs.
									AsyncHelper.RunInThread(() => Kiss_Communications_Command_Tree(inputPacket, inputBytes));

									dataBuffer.Clear();
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			RLog.Error(ex, "TAMS communication error.");
			Stop_Communications(false);
		}

		// Reached after a normal exit or an exception; Stop_Communications waits for this Stopped
		// value.
		MainCommsThreadActive = CommsStatus.Stopped;
		RLog.Info("TAMS main communication thread stopped.");

		return Task.CompletedTask;
	}

	/// <summary>
	/// Reads the image socket one byte at a time. A frame has the form "&lt;Tag&gt;[length]"
	/// followed by exactly that many raw bytes and then '\r'. For example, "&lt;Img_Width&gt;[3]"
	/// followed by the bytes "640" and then '\r' builds id "&lt;Img_Width&gt;" and length text
	/// "[3", reads 3 bytes in bulk and dispatches ("&lt;Img_Width&gt;", "640") to
	/// Image_Communications_Command_Tree.
	/// </summary>
	private Task Wait_For_Image_Data(Socket socket)
	{
		var endOfHeader = false;
		var endOfMessage = false;
		var gotStartOfDataMarker = false;
		var gotEndOfDataMarker = false;
		var gotStartOfImageLength = false;
		var id = "";
		var dataLengthString = "";
		var GotLength = false;
		var gotEndOfImageLength2 = false;

		try
		{
			ImageCommsThreadActive = CommsStatus.Running;
			RLog.Info("TAMS Image Communications Thread Starting");

			//Will be one byte ~ i.e. ListLength cannot be 0
			var listObj = new StateObject(1);

			//Can be 0 if no data is sent
			var imageMessageObject = new StateObject(0);

			// The loop exits once Stop_Communications sets Stopping and the pending receive
			// returns.
			while (ImageCommsThreadActive == CommsStatus.Running)
			{
				//Check if socket was closed
				if (socket.Poll(0, SelectMode.SelectRead))
				{
					var byteArray = new byte[1];
					if (socket.Receive(byteArray, SocketFlags.Peek) == 0)
					{
						RLog.Warning("[TAMS] Image socket closed by remote device. Initiating Comms shutdown.");
						Stop_Communications(false);
					}
				}

				var r = socket.BeginReceive(listObj.SBuffer, 0, listObj.SBuffer.Length, SocketFlags.None, null, listObj);
				if (!r.AsyncWaitHandle.WaitOne()) continue;

				socket.EndReceive(r);

				// The marker characters drive a small state machine. '<' starts a tag and '>' ends
				// it, '[' starts the length and ']' ends it, '\r' dispatches the frame, and '!'
				// clears all the parser state.
				switch ((char)listObj.SBuffer[0])
				{
					case '!':
						endOfHeader = true;
						endOfMessage = false;
						gotStartOfDataMarker = false;
						gotEndOfDataMarker = false;
						gotStartOfImageLength = false;
						GotLength = false;
						gotEndOfImageLength2 = false;
						dataLengthString = "";
						id = "";
						break;
					case '\r':
						endOfMessage = true;
						endOfHeader = false;
						var newid = id.Trim();
						if (newid.EndsWith(">"))
						{
							// A trimmed id that ends in '>' is cut just after its first '>', so
							// only the first tag is used as the dispatch key.
							newid = newid[..(newid.IndexOf('>') + 1)];
						}

						var outbytes = imageMessageObject.SBuffer;

						// Dispatch happens outside the inner try, so an exception thrown while
						// handling a tag reaches the outer catch and ends this loop.
						Image_Communications_Command_Tree(newid, outbytes);
						break;
					case '<':
						endOfHeader = true;
						endOfMessage = false;
						gotStartOfDataMarker = false;
						gotEndOfDataMarker = false;
						GotLength = false;
						gotEndOfImageLength2 = false;
						dataLengthString = "";
						id = "";
						gotStartOfImageLength = true;
						break;
					case '>':
						// The '>' itself is appended here because the append below stops once
						// gotEndOfImageLength2 is set.
						id += Encoding.UTF8.GetString(listObj.SBuffer, 0, 1);
						gotEndOfImageLength2 = true;
						break;
					case '[':
						GotLength = true;
						break;
					case ']':
						gotEndOfDataMarker = true;
						break;
				}

				//gather data in header till we have the size
				if (gotStartOfImageLength && !gotEndOfImageLength2)
				{
					// This runs for the '<' byte too, so the id keeps its angle brackets, as in
					// "<Img_Width>".
					id += Encoding.UTF8.GetString(listObj.SBuffer, 0, 1);
				}

				//Once OK to get length - start assembling it
				if (gotStartOfImageLength && gotEndOfImageLength2 && GotLength && !gotEndOfDataMarker)
				{
					// This also runs for the '[' byte, so the length text starts with '['; the
					// regex below strips it before parsing.
					dataLengthString += Encoding.UTF8.GetString(listObj.SBuffer, 0, 1);
				}

				// The blob is read only once, right after ']' ends a complete tag and length.
				// gotStartOfDataMarker then blocks a second read until '<' or '!' resets the
				// state.
				if (!endOfHeader || !gotStartOfImageLength || !gotEndOfImageLength2 || !GotLength || !gotEndOfDataMarker || gotStartOfDataMarker || endOfMessage) continue;
				try
				{
					//Get the next blob of data here
					var dataLength = int.Parse(DataLengthRegex().Replace(dataLengthString, ""));

					// Memory grows only as the announced data actually arrives
					var chunkObject = new StateObject(Math.Min(dataLength, 65536));
					// Chunks of at most 64 KiB are read until the announced length arrives. Both a
					// 3-second timeout on one chunk and a zero-byte read end the loop early, and
					// the payload is then whatever arrived.
					using (var received = new MemoryStream())
					{
						while (received.Length < dataLength)
						{
							var toRead = (int)Math.Min(chunkObject.SBuffer.Length, dataLength - received.Length);
							var r2 = socket.BeginReceive(chunkObject.SBuffer, 0, toRead, SocketFlags.None, null, chunkObject);
							r2.AsyncWaitHandle.WaitOne(3000, true);

							if (!r2.IsCompleted) break;

							var count = socket.EndReceive(r2);
							if (count == 0) break;
							received.Write(chunkObject.SBuffer, 0, count);

						}

						imageMessageObject = new StateObject((int)received.Length);
						// GetBuffer can be longer than the data written, so only received.Length
						// bytes are copied.
						Array.Copy(received.GetBuffer(), imageMessageObject.SBuffer, received.Length);
					}

					gotStartOfDataMarker = true;
				}
				catch (Exception ex)
				{
					RLog.Warning(ex, "TAMS message parsing failed; parser state reset.");
					endOfHeader = false;
					endOfMessage = false;
					gotStartOfDataMarker = false;
					gotEndOfDataMarker = false;
					gotStartOfImageLength = false;
					GotLength = false;
					gotEndOfImageLength2 = false;
					dataLengthString = "";
					id = "";
				}
			} // End of TCP thread loop
		}
		catch (Exception ex)
		{
			RLog.Warning(ex, @"Error has caused Image Comms Thread to EXIT");
			Stop_Communications(false);
		}

		RLog.Info(@"Image Comms Thread EXIT");

		ImageCommsThreadActive = CommsStatus.Stopped;

		return Task.CompletedTask;
	}

    #region Kiss Command Packet definitions

    /// <summary>
    /// A fixed-size byte buffer, handed to BeginReceive both as the target and as the async state.
    /// </summary>
    internal class StateObject
    {
        internal readonly byte[] SBuffer;

        internal StateObject(int bufferLength)
        {
            SBuffer = new byte[bufferLength];
        }
    }

    /// <summary>
    /// A loop moves from Running to Stopping when a stop is requested, and the loop itself sets
    /// Stopped when it exits.
    /// </summary>
    public enum CommsStatus
    {
        Running,
        Stopping,
        Stopped
    }

    /// <summary>
    /// Filled by the native parser through a pointer, and its size is used to strip header bytes
    /// from a frame, so field order and types must stay as they are.
    /// </summary>
    public struct ROI_Packet
    {
        public uint length;
        public uint sourceaddress;
        public uint targetaddress;
        public char sequenceID;
        public COMMAND command;
        public SUBTYPE subtype;
        public char reserved1;
        public char reserved2;
        public char reserved3;
        public char reserved4;
        public uint crc;
    }
    /// <summary>
    /// Values are numbered implicitly from 0 and sent as ints in Generate_Command, so inserting or
    /// reordering a member shifts the number of every member after it.
    /// </summary>
    public enum COMMAND
    {
        PROTOCOL_VERSION_REQUEST,
        PROTOCOL_VERSION_RESPONSE,
        ACK,
        NAK,
        DEVICETYPEREQUEST,
        DEVICETYPERESPONSE,
        GREETING_REQUEST,
        GREETING_RESPONSE,
        DISPLAY_REQUEST,
        DISPLAY_RESPONSE,
        PHASE_SHIFT_REQUEST,
        PHASE_SHIFT_RESPONSE,
        AUTOFOCUS_REQUEST,
        AUTOFOCUS_RESPONSE,
        AUTOEXPOSURE_REQUEST,
        AUTOEXPOSURE_RESPONSE,
        CALIBRATION_REQUEST,
        CALIBRATION_RESPONSE,
        SYSTEM_REQUEST,
        SYSTEM_RESPONSE,
        DATABASE_REQUEST,
        DATABASE_RESPONSE,
        RBT_CONTROL_REQUEST,
        RBT_CONTROL_RESPONSE,
        SETTINGS_REQUEST,
        SETTINGS_RESPONSE,
        MEASUREMENT_REQUEST,
        MEASUREMENT_RESPONSE,
        ERROR_RESPONSE,
        BATTERY_STATUS_REQUEST,
        BATTERY_STATUS_RESPONSE,
        HARDWARE_REQUEST,
        HARDWARE_RESPONSE,
        ALGO_CC,
        ALGO_EC,
        ALGO_RM,
        ALGO_INT,
        EXPORTDB,
        REPROCESS_REQUEST,
        REPROCESS_RESPONSE,
        TOUCH_KEY_INPUT,
        TCPIP_CONNECTION_CHECK,
        TCPIP_CONNECTION_ACK,
        TCPIP_CONNECTION_CHECK_STATE,
        DELETE_RESULT,
        DELETE_BATCH,

        ENDCOMMAND = 65535
    };

    /// <summary>
    /// Numbers continue implicitly from the explicit anchors at 0, 100, 150 and 1000, and the
    /// values are sent on the wire, so inserting a member shifts the numbers that follow it within
    /// its block.
    /// </summary>
    public enum SUBTYPE
    {
        NO_SUBTYPE = 0,
        BUSY,
        WHITE,
        BLACK,
        CROSS,
        PATTERN,
        LINEX,
        LINEY,
        ANGLE,
        FRINGEXP,
        FRINGEYP,
        PERIOD,
        RESET,
        START,
        STOP,
        SCREEN,
        SURFACE,
        ROI_ERROR,
        CALIBRATION,
        GAMMA,
        FIRMWARE_VERSION,
        STATUS,
        FULL_STATUS,
        PARAMETERS,
        RESET_DATA,
        FORCE_STOP,
        SKIP_WAIT,
        CLOSE_BATCH,
        SAVE_IMAGES_ON,
        SAVE_IMAGES_OFF,
        SAVE_MAPS_ON,
        SAVE_MAPS_OFF,
        SAVE_RESULT_IMAGES_ON,
        SAVE_RESULT_IMAGES_OFF,
        SAVE_ALL_DATA_ON,
        SAVE_ALL_DATA_OFF,
        EXPORT,
        DEBUG_DATA_ON,
        DEBUG_DATA_OFF,
        AUTO_BATCH,
        AUTO_MEAS,
        COMMAND_SUCCESS,
        FAILURE,
        CLEAR_COAT,
        E_COAT,
        R_MAT,
        GRAB_IMAGES,
        END_GRABBING,
        END_MEASUREMENT,
        END_SAMPLING,
        CC_TAMS_STD = 100,
        CC_RENAULT,
        CC_WS_BANDS,
        CC_O_ROUGH,
        CC_CURVATURE_K,
        CC_TEXTURE_T,
        CC_TENSION,
        EC_RM_TAMS_STD,
        EC_RM_VW_STD,
        EC_RM_GM_STD,
        EC_RM_O_ROUGH,
        EC_RM_WS_BANDS,
        EC_RM_CURVATURE_K,
        EC_RM_TEXTURE_T,
        EC_RM_ORI_STD,
        EC_RM_DAIMLER,
        IN_TAMS_STD,
        IN_VW_STD,
        MULTIPLE = 150,
        RESULTS_MEASUREMENT,
        FILEPATH,
        SET_CURRENT_DB,
        IMAGING,
        SAVING,
        ROBOTAMS,
        OPTIMAP,
        OPTIMAP_READER,
        TAMS,
        UNRECOGNISED_SUBTYPE,
        UNRECOGNISED_COMMAND,
        UNRECOGNISED_ADDRESS,
        CORRUPT_CRC_ERROR,
        FINISHED,
        TIME,
        COUNTING_STATE,
        GO_TO_MAIN,
        GUI_MESSAGE_ON,
        GUI_MESSAGE_OFF,
        GUI_MESSAGE,
        REBOOT_DEVICE,
        MEAS_DELAY,
        NOVASURF,
        SPEC,
        ASPEC,
        GLOSS,
        SHARPNESS,
        LOGHAZE,
        CONTRAST_HAZE,
        SETPOINTID,
        SETBODYID,
        SETBODYTYPE,
        SETCOLOURID,
        MAKEPDFREPORT,
        REQNEWUCID,
        UNRECOGNISED_DATA,
        ENABLE,
        DISABLE,
        SURF_TYPE_CHANGE,
        ALGO_TYPE_CHANGE,
        CC_ALGO_TYPE_CHANGE,
        EC_ALGO_TYPE_CHANGE,
        RM_ALGO_TYPE_CHANGE,
        SERIAL_NUMBER,
        UPDATE,
        SPARKLE = 1000,
        CELL,
        ROUGHNESS,
        WAVINESS,
        ENDSUBTYPE = 65535
    }

    /// <summary>
    /// Matches every character that is not a digit, a space or '-', for removal from the
    /// image-frame length text.
    /// </summary>
    [GeneratedRegex("[^0-9 -]")]
    private static partial Regex DataLengthRegex();

    #endregion

	/// <summary>
	/// Dispatches a decoded packet first by command and then by subtype. Handlers update singleton
	/// state whose setters raise events. Commands and subtypes with no handler are ignored, and any
	/// exception is logged so that one bad packet only drops that packet.
	/// </summary>
	private Task Kiss_Communications_Command_Tree(ROI_Packet inputPacket, byte[] inputData)
	{
		try
		{
			int offset;

			switch (inputPacket.command)
			{
				case COMMAND.PROTOCOL_VERSION_REQUEST:
					break;
				case COMMAND.PROTOCOL_VERSION_RESPONSE:
					break;
				case COMMAND.ACK:

					switch (inputPacket.subtype)
					{
						case SUBTYPE.CLEAR_COAT:
						case SUBTYPE.E_COAT:
						case SUBTYPE.R_MAT:
							// CommandReceived marks that the device acknowledged the request;
							// SCREEN and SURFACE acknowledgements record ScreenState without
							// setting it.
							_instance.CommandReceived = true;
							break;
                        case SUBTYPE.SCREEN:
						case SUBTYPE.SURFACE:
							ScreenState = inputPacket.subtype;
							break;
						case SUBTYPE.WHITE:
							LedState = true;
							_instance.CommandReceived = true;
							break;
						case SUBTYPE.BLACK:
							LedState = false;
							_instance.CommandReceived = true;
							break;
					}

					break;
				case COMMAND.NAK:
					break;
				case COMMAND.DEVICETYPEREQUEST:
					break;
				case COMMAND.DEVICETYPERESPONSE:
					break;
				case COMMAND.GREETING_REQUEST:
					break;
				case COMMAND.GREETING_RESPONSE:
					switch (inputPacket.subtype)
					{
						case SUBTYPE.TAMS:
						{
							// A greeting from the device is answered with a full-status request,
							// whose reply is handled under SYSTEM_RESPONSE / FULL_STATUS.
							Send_Data(COMMAND.SETTINGS_REQUEST, SUBTYPE.FULL_STATUS, "");
							break;
						}
					}

					break;
				case COMMAND.DISPLAY_REQUEST:
					break;
				case COMMAND.DISPLAY_RESPONSE:
					break;
				case COMMAND.PHASE_SHIFT_REQUEST:
					break;
				case COMMAND.PHASE_SHIFT_RESPONSE:
					break;
				case COMMAND.AUTOFOCUS_REQUEST:
					break;
				case COMMAND.AUTOFOCUS_RESPONSE:
					switch (inputPacket.subtype)
					{
						case SUBTYPE.SCREEN:
						case SUBTYPE.SURFACE:
						{
							// The first response of a pair marks autofocus as started and the
							// second marks it complete, so ResetAutoFocusFlag must be called
							// before a run for the pair to be counted from the start.
							if (_autoFocusStarted)
							{
								_autoFocusStarted = false;
								_autoFocusCompleted = true;
								_instance.CommandReceived = true;
							}
							else
							{
								_autoFocusStarted = true;
								_autoFocusCompleted = false;
							}

							break;
						}
					}

					break;
				case COMMAND.AUTOEXPOSURE_REQUEST:
					break;
				case COMMAND.AUTOEXPOSURE_RESPONSE:
					break;
				case COMMAND.CALIBRATION_REQUEST:
					break;
				case COMMAND.CALIBRATION_RESPONSE:
					switch (inputPacket.subtype)
					{
						case SUBTYPE.STATUS:
							_instance.CalibrationDate = Encoding.ASCII.GetString(inputData);
							_instance.CommandReceived = true;
							break;

						case SUBTYPE.SCREEN:
							break;
						case SUBTYPE.GLOSS:
							break;
					}

					break;
				case COMMAND.SYSTEM_REQUEST:
					break;
				case COMMAND.SYSTEM_RESPONSE:
					switch (inputPacket.subtype)
					{
						case SUBTYPE.STATUS:
							break;
						case SUBTYPE.END_GRABBING:
							break;

						//This command carries a BSON document to be parsed.
						case SUBTYPE.FULL_STATUS:
						{
							// The BSON payload is deserialised directly onto this object, setting
							// SerialNumber, Firmware and CalibrationDate through their
							// JsonProperty names; Json.NET also sets any other public writable
							// property whose name matches a key.
							using (var jsonObject = new BsonDataReader(new MemoryStream(inputData)))
							{
								var serializer = new JsonSerializer();
								serializer.Populate(jsonObject, this);
							}

							_instance.CommandReceived = true;

							break;
						}
						case SUBTYPE.FIRMWARE_VERSION:
						{
							_instance.Firmware = Encoding.ASCII.GetString(inputData);
							_instance.CommandReceived = true;
							break;
						}
						case SUBTYPE.GUI_MESSAGE:
						{
							var message = System.Text.Encoding.ASCII.GetString(inputData);

							// Matching is by substring, so a message such as "136" or "210" also
							// counts. A match marks the measurement received and the device not
							// busy, and raises both events.
							if (message.Contains("36") || message.Contains("37") || message.Contains("21"))
							{
								_instance.MeasurementReceived = true;
								_instance.DeviceBusy = false;
							}

							break;
						}
					}

					break;
				case COMMAND.DATABASE_REQUEST:
					break;
				case COMMAND.DATABASE_RESPONSE:
					offset = 0;
					switch (inputPacket.subtype)
					{
						case SUBTYPE.START:
							break;
						case SUBTYPE.STATUS:
							// A STATUS record begins a new database listing: the received flag is
							// cleared and a new packet holds the project settings that the
							// following records reuse.
							_instance.DatabaseReceived = false;
							offset = 0;
							_packet = new MeasurementResultPacket { Project = DataToStructure.ByteArrayToStructure<ProjectSettings>(inputData, ref offset) };

							break;
						case SUBTYPE.CC_TAMS_STD:
							offset = 0;
							// Init and the result structure are read in sequence from the shared
							// offset, and the project from the preceding STATUS is attached before
							// conversion.
							var result = new MeasurementResultPacket
							{
								Init = DataToStructure.ByteArrayToStructure<InitialStructure>(inputData, ref offset),
								ResultData = DataToStructure.ByteArrayToStructure<HighGlossStructure>(inputData, ref offset),
								Project = _packet.Project
							};

							var e3dData = ResultToMeasurementComponent.ConvertResult(result);

							// Each record replaces DatabaseResult, so a listener has to read it on
							// every DatabaseReceivedUpdated event; FINISHED then ends the request.
							_instance.DatabaseResult = e3dData;
							_instance.DatabaseReceived = true;
							break;
						case SUBTYPE.FINISHED:
							_instance.DatabaseRequested = false;
							_instance.DatabaseReceived = true;
							break;
					}

					break;
				case COMMAND.RBT_CONTROL_REQUEST:
					break;
				case COMMAND.RBT_CONTROL_RESPONSE:
					break;
				case COMMAND.SETTINGS_REQUEST:
					break;
				case COMMAND.SETTINGS_RESPONSE:
					break;
				case COMMAND.MEASUREMENT_REQUEST:
					break;
				case COMMAND.MEASUREMENT_RESPONSE:

					offset = 0;

					switch (inputPacket.subtype)
					{
						case SUBTYPE.GRAB_IMAGES:
							// GRAB_IMAGES starts a measurement: the packet and result are replaced
							// and DeviceBusy goes true. A project STATUS that arrived before this
							// point is therefore dropped, and only one that arrives afterwards is
							// kept for the result.
							_packet = new MeasurementResultPacket();
							_instance.LastTamsResult = new TamsCompositeResultDto();
							_instance.DeviceBusy = true;
							_instance.LastTamsResult.SurfaceImage = null;
							_instance.LastTamsResult.MapPlotData = null;
							_instance.MeasurementReceived = false;
							break;
						case SUBTYPE.CC_TAMS_STD:
						case SUBTYPE.EC_RM_TAMS_STD:
						case SUBTYPE.EC_RM_VW_STD:
						case SUBTYPE.EC_RM_GM_STD:
						case SUBTYPE.EC_RM_O_ROUGH:
						case SUBTYPE.EC_RM_WS_BANDS:
						case SUBTYPE.EC_RM_ORI_STD:
						case SUBTYPE.EC_RM_DAIMLER:
							// Init is read first and ResultData continues from the offset Init
							// left. EC_RM_ORI_STD has no entry in
							// ParseMeasurementResponseStructure, so its ResultData is null.
							_packet.Init = DataToStructure.ByteArrayToStructure<InitialStructure>(inputData, ref offset);
							_packet.ResultData = ParseMeasurementResponseStructure(inputPacket.subtype, inputData, ref offset);
							_instance.LastTamsResult = ResultToMeasurementComponent.ConvertResult(_packet);

							// Assigning Algorithm raises AlgorithmUpdated with the result's module
							// id.
							_instance.Algorithm = _instance.LastTamsResult.ModuleId;

							// Curvature maps that arrived on the image socket before this response
							// are turned into C-1 values and PNGs here, and the flags are cleared
							// so the next measurement cannot reuse them.
							if (_curvatureXImageReceived)
							{
								_instance.LastTamsResult.C1X = CurvatureStandardDeviation(_curvatureXMapImage);
								_instance.LastTamsResult.CurveXImage = EncodeGreyImage(_curvatureXMapImage, "<CurvX_Map>");
								_curvatureXImageReceived = false;
							}

							if (_curvatureYImageReceived)
							{
								_instance.LastTamsResult.C1Y = CurvatureStandardDeviation(_curvatureYMapImage);
								_instance.LastTamsResult.CurveYImage = EncodeGreyImage(_curvatureYMapImage, "<CurvY_Map>");
								_curvatureYImageReceived = false;
							}

							if (_instance.LastTamsResult.C1X is { } c1x && _instance.LastTamsResult.C1Y is { } c1y)
							{
								// Averages the two directions when both exist; for example, C1X
								// 0.4 and C1Y 0.6 give C1 0.5.
								_instance.LastTamsResult.C1 = (c1x + c1y) / 2;
							}

							if (_imageReceived)
							{
								_instance.LastTamsResult.SurfaceImage = EncodeGreyImage(_resultImage, "<Img_Result>");

								_imageReceived = false;
							}

							if (_mapReceived)
							{
								// The map is stamped with the algorithm's numeric subtype, for
								// example 100 for CC_TAMS_STD; the result holds the same static
								// object, not a copy.
								_tamsMapProperties.AlgoType = (int)inputPacket.subtype;

								_instance.LastTamsResult.MapPlotData = _tamsMapProperties;
								_mapReceived = false;
							}

							// DeviceBusy is cleared and then MeasurementReceived is set, so
							// listeners of either event already see the completed LastTamsResult.
							_instance.DeviceBusy = false;
							_instance.MeasurementReceived = true;
							break;
						case SUBTYPE.STATUS:
							offset = 0;
							_packet.Project = DataToStructure.ByteArrayToStructure<ProjectSettings>(inputData, ref offset);
							break;
					}

					break;
				case COMMAND.ERROR_RESPONSE:
					break;
				case COMMAND.BATTERY_STATUS_REQUEST:
					break;
				case COMMAND.BATTERY_STATUS_RESPONSE:
					break;
				case COMMAND.HARDWARE_REQUEST:
					break;
				case COMMAND.HARDWARE_RESPONSE:
					break;
				case COMMAND.ALGO_CC:
					break;
				case COMMAND.ALGO_EC:
					break;
				case COMMAND.ALGO_RM:
					break;
				case COMMAND.ALGO_INT:
					break;
				case COMMAND.EXPORTDB:
					break;
				case COMMAND.REPROCESS_REQUEST:
					break;
				case COMMAND.REPROCESS_RESPONSE:
					break;
				case COMMAND.TOUCH_KEY_INPUT:
					break;
				case COMMAND.TCPIP_CONNECTION_CHECK:
					// The device's connection check is answered immediately with an
					// acknowledgement.
					Send_Data(COMMAND.TCPIP_CONNECTION_ACK, SUBTYPE.NO_SUBTYPE, "");
					break;
				case COMMAND.TCPIP_CONNECTION_ACK:
					break;
				case COMMAND.TCPIP_CONNECTION_CHECK_STATE:
					break;
				case COMMAND.DELETE_RESULT:
					break;
				case COMMAND.DELETE_BATCH:
					break;
				case COMMAND.ENDCOMMAND:
					break;
				default:
					break;
			}
		}
		catch (Exception ex)
		{
			RLog.Error(ex, "Communications error in communications command tree.");
		}


		return Task.CompletedTask;
	}


	/// <summary>
	/// Stores image-socket payloads by tag. Numeric payloads are ASCII text; int.Parse uses the
	/// current culture while the integration time uses the invariant culture. A parse failure
	/// propagates to the image receive loop and ends it.
	/// </summary>
	private void Image_Communications_Command_Tree(string identifier, byte[] input)
	{
		switch (identifier)
		{
			case "<Img_Width>":
				TamsImageProperties.ImageWidth = int.Parse(new string(Encoding.ASCII.GetChars(input)));
				break;

			case "<Img_Height>":
				TamsImageProperties.ImageHeight = int.Parse(new string(Encoding.ASCII.GetChars(input)));
				break;

			case "<Int_Time>":
				TamsImageProperties.IntegrationTime = float.Parse(new string(Encoding.ASCII.GetChars(input)), CultureInfo.InvariantCulture);
				break;

			case "<Img_Data>":
				// The property setter raises ImageUpdated, and IsImageUpdated stays true for a
				// caller to check.
				Instance.ImageLastFrame = input;
				Instance.IsImageUpdated = true;
				break;

			case "<CurvX_Map>":
                // Curvature and result payloads are only buffered here; the next algorithm
                // measurement response encodes them into the result.
                Instance._curvatureXMapImage = input;
				_curvatureXImageReceived = true;
				break;

			case "<CurvY_Map>":
                Instance._curvatureYMapImage = input;
                _curvatureYImageReceived = true;
                break;

			case "<Img_Result>":
				Instance._resultImage = input;
                _imageReceived = true;
                break;

            case "<Map_Width>":
				_mapColumns = int.Parse(new string(Encoding.ASCII.GetChars(input)));
                break;

            case "<Map_Height>":
                _mapRows = int.Parse(new string(Encoding.ASCII.GetChars(input)));
                break;

            case "<Alt_Map>":
			{
				// <Alt_Map> can only be decoded after <Map_Width> and <Map_Height>; otherwise it
				// is logged and discarded.
				if (_mapColumns is not { } columns || _mapRows is not { } rows)
				{
					RLog.Warning(@"Image width/height not set before receiving <Alt_Map>.");
					break;
				}

				// Each point is one double. For example, a 100 × 50 map needs 5000 points, or
				// 40000 bytes; shorter payloads are rejected and extra bytes are ignored.
				int points = columns * rows;
				int needed = points * sizeof(double);

				if (input.Length < needed)
				{
					RLog.Warning($"<Alt_Map> data too short. Expected {needed} bytes, got {input.Length}.");
					break;
				}

				double[] parsed = new double[points];
				Buffer.BlockCopy(input, 0, parsed, 0, needed);
				float[] values = DoubleArrayToFloatArray.ToFloatArray(parsed);

				_tamsMapProperties = new _3DPlotData(values)
				{
					Columns = columns,
					Rows = rows,
					MaxValue = values.Max(),
					MinValue = values.Min(),
					PixelSizeX = 0.037,
					PixelSizeY = 0.037,
					DataUnit = 1e-05f,
					NumericType = NumericType.FLOAT32,
				};

				// _mapReceived makes the next algorithm measurement response attach this map to
				// its result.
				_mapReceived = true;
				break;
			}
		}
	}

#region Specialised methods

	/// <summary>
	/// TAMS only
	/// </summary>
	/// <param name="command"></param>
	/// <param name="subtype"></param>
	/// <param name="dataString"></param>
	public unsafe void Send_Data(COMMAND command, SUBTYPE subtype, string dataString)
	{
		// Both loops must be Running even though only the main socket is used; otherwise the
		// command is dropped with only a warning.
		if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
		{
			RLog.Warning("Attempted to send command while main communication thread is not running.");
			return;
		}

		if (_mainSocket != null&& _mainSocket.LocalEndPoint != null)
		{
			try
			{
				var stringArray = Encoding.UTF8.GetBytes(dataString);
				// Source and destination are the local and device IPv4 addresses packed by
				// IpStringToIntConverter.
				var sourceAddress = IpStringToIntConverter(((IPEndPoint)(_mainSocket.LocalEndPoint)).Address.ToString());
				var destAddress = IpStringToIntConverter(TamsAddress);
				byte[] sendArray;

				if (stringArray.Length != 0)
				{
					// The buffer has room for the payload plus 100 bytes. The payload is placed at
					// its start and Generate_Command builds the frame in that same buffer from the
					// payload length.
					sendArray = new byte[100 + stringArray.Length];
					Array.Copy(stringArray, 0, sendArray, 0, stringArray.Length);
					fixed (byte* com = sendArray)
					{
						SOLLERA_Comms_Wrapper.Comunications_Wrapper.Generate_Command(sourceAddress, destAddress, (int)command, (int)subtype, com, stringArray.Length);
					}
				}
				else
				{
					sendArray = new byte[100];
					fixed (byte* com = sendArray)
					{
						SOLLERA_Comms_Wrapper.Comunications_Wrapper.Generate_Command(sourceAddress, destAddress, (int)command, (int)subtype, com, 0);
					}
				}

				// The whole array is sent, all 100 + payload-length bytes; a send failure is
				// logged and not rethrown.
				_mainSocket.Send(sendArray);
			}
			catch (Exception ex)
			{
				RLog.Error(ex, "Cannot send command and or data string");
			}
		}
	}

	/// <summary>
	/// TAMS only
	/// </summary>
	/// <param name="command"></param>
	/// <param name="subtype"></param>
	/// <param name="data"></param>
	public unsafe void Send_Data(COMMAND command, SUBTYPE subtype, byte[] data)
	{
		// Same framing as the string overload, but the payload is taken as raw bytes; a null array
		// throws inside the try and is only logged.
		if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
		{
			RLog.Warning("Attempted to send command while main communication thread is not running.");
			return;
		}

		if (_mainSocket != null && _mainSocket.LocalEndPoint != null)
		{
			try
			{
				var sourceAddress = IpStringToIntConverter(((IPEndPoint)(_mainSocket.LocalEndPoint)).Address.ToString());
				var destAddress = IpStringToIntConverter(TamsAddress);
				byte[] sendArray;

				if (data.Length != 0)
				{
					sendArray = new byte[100 + data.Length];
					Array.Copy(data, 0, sendArray, 0, data.Length);
					fixed (byte* com = sendArray)
					{
						SOLLERA_Comms_Wrapper.Comunications_Wrapper.Generate_Command(sourceAddress, destAddress, (int)command, (int)subtype, com, data.Length);
					}
				}
				else
				{
					sendArray = new byte[100];
					fixed (byte* com = sendArray)
					{
						SOLLERA_Comms_Wrapper.Comunications_Wrapper.Generate_Command(sourceAddress, destAddress, (int)command, (int)subtype, com, 0);
					}
				}

				_mainSocket.Send(sendArray);
			}
			catch (Exception ex)
			{
				RLog.Error(ex, "Cannot send command and or data array");
			}
		}
	}
	/// <summary>
	/// The process that LifecycleShutdown waits on and kills if it has not exited within 20
	/// seconds.
	/// </summary>
	public Process TamsProcess { get; set; }


	/// <summary>
	/// TAMS only
	/// </summary>
	/// <param name="command"></param>
	public void SendASCIICommand(string command)
	{
		// use for single text commands e.g. "<EXPORT_BATCH>"

		if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
		{
			RLog.Warning("Attempted to send ASCII command while main communication thread is not running.");
			return;
		}

		// text commands go over the image socket
		if (_imageSocket != null && _imageSocket.LocalEndPoint != null)
		{
			// Characters outside ASCII are encoded as '?'. Unlike Send_Data, a failed send is not
			// caught here and reaches the caller.
			var temp = Encoding.ASCII.GetBytes(command);

			_imageSocket.Send(temp);

		}
	}

	/// <summary>
	/// TAMS only
	/// </summary>
	/// <param name="surfacetype"></param>
	/// <param name="algorithm"></param>
	public void ConfigureDevice(SUBTYPE surfacetype, SUBTYPE algorithm)
	{
		// Sends the surface type as a settings request and then the algorithm under ALGO_CC; each
		// send is dropped silently if the loops are not Running.
		Send_Data(COMMAND.SETTINGS_REQUEST, surfacetype, "");
		Send_Data(COMMAND.ALGO_CC, algorithm, "");
	}

	/// <summary>
	/// The C-1 value: the standard deviation of an algorithm's curvature map about
	/// its own mean.
	/// </summary>
	private float? CurvatureStandardDeviation(byte[]? raw)
	{
		// The byte layout is inferred from the length against the map dimensions. For a 100 × 50
		// map, 40000 bytes are read as doubles and 5000 bytes as 8-bit grey; any other length, or
		// unknown dimensions, returns null.
		if (raw is not { Length: > 0 })
			return null;

		if (_mapColumns is { } columns && _mapRows is { } rows)
		{
			int pixels = columns * rows;

			if (raw.Length == pixels * 8)
			{
				// One double per pixel
				return ImageManipulation.CalculateDoubleMapStandardDeviation(raw, pixels);
			}

			if (raw.Length == pixels)
			{
				// One byte per pixel
				return ImageManipulation.Calculate8BitGreyImageStandardDeviation(raw);
			}
		}

		RLog.Warning(@$"A curvature map of {raw.Length} bytes matches no known layout for a {_mapColumns} x {_mapRows} map; C-1 was not calculated.");
		return null;
	}

	/// <summary>
	/// Encode a grey-scale payload as an 8-bit PNG, matching it against the camera image
	/// or the map dimensions. <paramref name="tag"/> names the payload in the warning below.
	/// </summary>
	private byte[]? EncodeGreyImage(byte[]? raw, string tag)
	{
		// The camera dimensions are tried first, so when the camera pixel count equals the map
		// cell count the payload is encoded with the camera's width and height.
		if (raw is not { Length: > 0 })
			return null;

		// The camera image is 8-bit and its dimensions arrive explicitly.
		if (TamsImageProperties?.ImageWidth is { } imageWidth && TamsImageProperties.ImageHeight is { } imageHeight
			&& imageWidth * imageHeight == raw.Length)
		{
			return PngEncoder.EncodeGray8(raw, imageWidth, imageHeight);
		}

		if (_mapColumns is { } mapColumns && _mapRows is { } mapRows)
		{
			int cells = mapColumns * mapRows;

			// One byte per cell.
			if (raw.Length == cells)
				return PngEncoder.EncodeGray8(raw, mapColumns, mapRows);

			// One double per cell, scaled by its own range.
			if (raw.Length == cells * 8)
			{
				// Double maps are scaled to 0..255 by ScaleDoublesToGrey before encoding.
				return PngEncoder.EncodeGray8(ScaleDoublesToGrey(raw, cells), mapColumns, mapRows);
			}
		}

		RLog.Warning(@$"{tag} is {raw.Length} bytes, which matches neither the camera image ({TamsImageProperties?.ImageWidth} x {TamsImageProperties?.ImageHeight}) nor the map ({_mapColumns} x {_mapRows}); the image was not stored.");
		return null;
	}

	/// <summary>
	/// Reads a double-per-cell payload and scales it to 0..255 by its own min and max.
	/// NaN cells become 0; a uniform payload becomes all zeros rather than dividing by it.
	/// </summary>
	public static byte[] ScaleDoublesToGrey(byte[] raw, int cells)
	{
		// raw must hold at least cells × 8 bytes, otherwise BlockCopy throws.
		var values = new double[cells];
		Buffer.BlockCopy(raw, 0, values, 0, cells * sizeof(double));

		var min = double.MaxValue;
		var max = double.MinValue;
		foreach (var value in values)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
				continue;

			min = Math.Min(min, value);
			max = Math.Max(max, value);
		}

		var greys = new byte[cells];
		// min stays above max only when cells is 0 or every value is NaN or infinite; the result
		// is then all zeros.
		if (min > max)
			return greys;

		var span = max - min;
		for (var i = 0; i < cells; i++)
		{
			var value = values[i];
			if (double.IsNaN(value) || double.IsInfinity(value))
				continue;

			// For example, values 2, 4, 6 and NaN give min 2, max 6 and span 4, which scale to 0,
			// 128 (127.5 rounds to even), 255 and 0.
			greys[i] = span <= 0 ? (byte)0 : (byte)Math.Clamp(Math.Round((value - min) / span * 255), 0, 255);
		}

		return greys;
	}

	/// <summary>
	/// The last camera frame encoded as a PNG, or an empty array when no frame or size is known
	/// </summary>
	public (byte[], string) GetImage()
	{
		// The frame is assumed to be 8-bit with one byte per pixel; the content type is always
		// "image/png", even for the empty result.
		var frame = Instance.ImageLastFrame;

		if (frame != null && TamsImageProperties?.ImageWidth is { } width && TamsImageProperties.ImageHeight is { } height)
		{
			return (PngEncoder.EncodeGray8(frame, width, height), "image/png");
		}

		return (Array.Empty<byte>(), "image/png");
	}

	public void ResetAutoFocusFlag()
	{
		// Clears both stages so that the next AUTOFOCUS_RESPONSE is counted as the first of a new
		// pair.
		_autoFocusStarted = false;
		_autoFocusCompleted = false;
	}

	public bool IsAutoFocusComplete()
	{
		return _autoFocusCompleted;
	}

	#endregion

	#endregion

    #region Properties
	/// <summary>
	/// Records which of SCREEN or SURFACE the device last acknowledged.
	/// </summary>
	public SUBTYPE? ScreenState { get; set; }

    /// <summary>
    /// These JSON names are the keys read from the FULL_STATUS BSON document.
    /// </summary>
    [JsonProperty("serial_number")]
	public string SerialNumber { get; set; }

	[JsonProperty("firmware")]
	public string Firmware { get; set; }

	[JsonProperty("calibration_date")]
	public string CalibrationDate { get; set; }

	/// <summary>
	/// The last measurement result received from the device
	/// </summary>
	public TamsCompositeResultDto? LastTamsResult { get; private set; }

	public TamsCompositeResultDto? DatabaseResult { get; private set; }

	/// <summary>
	/// The setter raises ImageUpdated on every assignment, even when the same array is assigned
	/// again.
	/// </summary>
	public byte[] ImageLastFrame
	{
		get => _imageLastFrame;
		set
		{
			_imageLastFrame = value;
			ImageUpdated?.Invoke(this, EventArgs.Empty);
		}
	}

	public string Algorithm
	{
		get => _algorithm;
		set
		{
			_algorithm = value;
			AlgorithmUpdated?.Invoke(this, _algorithm);
		}
	}

	public bool IsImageUpdated { get; set; }
	public bool IsLiveViewActive { get; set; }
	public bool DatabaseRequested { get; set; }
	public bool CommandReceived { get; set; }

	#region Delegates

	/// <summary>
	/// Like the other flags in this region, the setter raises its event on every assignment,
	/// including assignments that do not change the value.
	/// </summary>
	public bool DeviceBusy
	{
		get => _deviceBusy;
		set
		{
			_deviceBusy = value;
			DeviceBusyUpdated?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool LedState
	{
		get => _ledState;
		set
		{
			_ledState = value;
			LedStateUpdated?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool MeasurementReceived
	{
		get => _measurementReceived;
		set
		{
			_measurementReceived = value;
			MeasurementReceivedUpdated?.Invoke(this, EventArgs.Empty);
		}
	}

    public bool DatabaseReceived
    {
        get => _databaseReceived;
        set
        {
            _databaseReceived = value;
            DatabaseReceivedUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    #endregion

    #region CommsError
    /// <summary>
    /// Holds the exception from the last StartCommunications connect attempt, or null when that
    /// socket connected; both are reset at the start of each attempt.
    /// </summary>
    public Exception? MainSocketErrorStatus { get; private set; }

	public Exception? ImageSocketErrorStatus { get; private set; }

	#endregion


	#endregion

	#region Private Methods

	///<summary>
	/// Parse the result section of a measurement response according to its algorithm subtype
	///</summary>
	///<param name="subtype"></param>
	///<param name="inputData"></param>
	///<param name="offset"></param>
	///<returns></returns>
	private static object? ParseMeasurementResponseStructure(SUBTYPE subtype, byte[] inputData, ref int offset)
	{
		// Picks the result structure type from the algorithm subtype and reads it at the current
		// offset. An unlisted subtype returns null and leaves the offset unchanged.
		return subtype switch
		{
			SUBTYPE.CC_TAMS_STD => DataToStructure.ByteArrayToStructure<HighGlossStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_TAMS_STD => DataToStructure.ByteArrayToStructure<ECoatStandardStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_VW_STD => DataToStructure.ByteArrayToStructure<ECoatVWStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_GM_STD => DataToStructure.ByteArrayToStructure<ECoatGMStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_O_ROUGH => DataToStructure.ByteArrayToStructure<ORoughStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_WS_BANDS => DataToStructure.ByteArrayToStructure<ECoatWavescanStructure>(inputData, ref offset),
			SUBTYPE.EC_RM_DAIMLER => DataToStructure.ByteArrayToStructure<DaimlerStructure>(inputData, ref offset),
			_ => null
		};
	}

	#endregion
}
