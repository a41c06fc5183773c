/*
 * Manages a TCP link to a TAMS device. StartCommunications resolves the device's .local name,
 * opens a command socket and an image socket, and starts one reader thread on each. The main
 * reader decodes bytes through Comunications_Wrapper into an ROI_Packet header and a payload, and
 * hands each message to Kiss_Communications_Command_Tree. The image reader parses tagged,
 * length-counted frames for Image_Communications_Command_Tree. Curvature maps, result images and
 * altitude maps are held with received flags until a measurement result packet folds them into
 * LastTamsResult. Commands go out through Send_Data, which sends nothing unless both reader
 * threads report Running.
 */
using Newtonsoft.Json;
using Jalsavo.SeltaVex;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Helpers;
using Jalsavo.Sdk.Devices.Business.Models;
using Jalsavo.Sdk.Devices.Tams.Business.Converters;
using Jalsavo.Sdk.Devices.Tams.Models;
using Jalsavo.Sdk.Devices.Tams.Models.Structures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RIL_Comms_Wrapper;
using System.Threading;
using Sockets = System.Net.Sockets;

namespace Jalsavo.Sdk.Devices.Tams.Business;

public partial class TamsCommunication
{
  /// <summary>
  /// Created on the first read of Instance; the packet handlers write their results through this
  /// field.
  /// </summary>
  private static TamsCommunication _instance;
  private static readonly Lock _lock = new();
  public readonly ImageProperties TamsImageProperties = new();
  /// <summary>
  /// Set by StartCommunications to the resolved IPv4 text, and converted again by Send_Data as the
  /// destination. The ports are read when StartCommunications builds its endpoints, so a change
  /// takes effect on the next start.
  /// </summary>
  public static string TamsAddress = "";
  public static string Hostname = "";
  public static int TamsMainPort = 26000;
  public static int TamsImagePort = 25000;
  /// <summary>
  /// Each reader thread sets its own status to Running on entry and Stopped on exit, and
  /// Stop_Communications sets Stopping. The reader loops run only while their value stays Running,
  /// and the send methods refuse to send unless both are Running.
  /// </summary>
  public CommsStatus MainCommsThreadActive = CommsStatus.Stopped;
  public CommsStatus ImageCommsThreadActive = CommsStatus.Stopped;
  /// <summary>
  /// Static, so every instance shares it; &lt;Alt_Map&gt; handling sets it, and the next
  /// measurement result attaches it to LastTamsResult.
  /// </summary>
  private static _3DPlotData _tamsMapProperties;
  private byte[] _imageLastFrame;
  private string _algorithm;
  private byte[] _resultImage;
  private byte[] _curvatureXMapImage;
  private byte[] _curvatureYMapImage;
  /// <summary>
  /// Filled from &lt;Map_Width&gt; and &lt;Map_Height&gt;; while either is null, &lt;Alt_Map&gt; is
  /// dropped and curvature maps cannot be matched to a size.
  /// </summary>
  private int? _mapRows;
  private int? _mapColumns;
  /// <summary>
  /// The first AUTOFOCUS_RESPONSE for SCREEN or SURFACE sets started, and the second sets
  /// completed.
  /// </summary>
  private bool _autoFocusStarted;
  private bool _autoFocusCompleted;

  private static ILifecycle _lifecycle;

  public static ILifecycle Lifecycle
  {
    set
    {
      // Only the first assignment is kept, so LifecycleShutdown is attached to Shutdown once;
      // reading Instance here creates the shared instance if none exists yet.
      if (_lifecycle != null)
      {
        return;
      }

      _lifecycle = value;
      _lifecycle.Shutdown += Instance.LifecycleShutdown;
    }
  }

  /// <summary>
  /// Sends STOP and closes both sockets first, then gives the device process time to exit, killing
  /// it if it has not, and pauses one more second.
  /// </summary>
  private async Task LifecycleShutdown(object sender, EventArgs e)
  {
    Console.WriteLine("Lifecycle Shutdown");
    await Stop_Communications(true);
    // With no TamsProcess the condition stays false, so the full 20 seconds pass and the Kill call
    // does nothing.
    var exited = SpinWait.SpinUntil(() => TamsProcess?.HasExited ?? false, 20000);
    if (!exited)
    {
      TamsProcess?.Kill();
    }

    await Task.Delay(1000);
  }

  public static TamsCommunication Instance
  {
    get
    {
      // The lock makes the null check and the creation one step, so concurrent first callers get
      // the same object.
      using (_lock.EnterScope())
      {
        return _instance ??= new();
      }
    }
  }

  /// <summary>
  /// Collects one measurement. GRAB_IMAGES and DATABASE_RESPONSE STATUS replace it,
  /// MEASUREMENT_RESPONSE STATUS fills its Project, and a result subtype fills Init and ResultData
  /// before conversion.
  /// </summary>
  private MeasurementResultPacket _packet = new();
  /// <summary>
  /// Each event is raised synchronously by its property setter, on whichever thread assigns the
  /// property; for values set by incoming data, that is a handling thread started from a reader
  /// loop.
  /// </summary>
  public event EventHandler<string> AlgorithmUpdated;
  public event EventHandler<string> GuiMessageReceived;
  public event EventHandler DeviceBusyUpdated;
  public event EventHandler MeasurementReceivedUpdated;
  public event EventHandler DatabaseReceivedUpdated;
  public event EventHandler LedStateUpdated;
  public event EventHandler ImageUpdated;

  /// <summary>
  /// Stays null until the device ACKs a SCREEN or SURFACE command.
  /// </summary>
  public SUBTYPE? ScreenState { get; set; } = null;

  /// <summary>
  /// These three JSON names are the keys filled when a SYSTEM_RESPONSE FULL_STATUS payload is
  /// populated onto this object.
  /// </summary>
  [JsonProperty("serial_number")]
  public string SerialNumber { get; set; }

  [JsonProperty("firmware")]
  public string Firmware { get; set; }

  [JsonProperty("calibration_date")]
  public string CalibrationDate { get; set; }
  /// <summary>
  /// Replaced by an empty result on GRAB_IMAGES, then by the converted packet when the result
  /// arrives, and extended there with curvature, image and map data.
  /// </summary>
  public TamsCompositeResultDto LastTamsResult { get; private set; }
  public TamsCompositeResultDto DatabaseResult { get; private set; }

  public byte[] ImageLastFrame
  {
    get => _imageLastFrame;
    set
    {
      _imageLastFrame = value;
      // Raised on every assignment, even when the same value is stored again.
      ImageUpdated?.Invoke(this, EventArgs.Empty);
    }
  }

  public string Algorithm
  {
    get => _algorithm;
    set
    {
      _algorithm = value;
      // Passes the new value as event data, while the other change events carry EventArgs.Empty.
      AlgorithmUpdated?.Invoke(this, _algorithm);
    }
  }

  /// <summary>
  /// IsImageUpdated is set true by each &lt;Img_Data&gt; frame.
  /// </summary>
  public bool IsImageUpdated { get; set; }
  public bool IsLiveViewActive { get; set; }
  /// <summary>
  /// DatabaseRequested is cleared by DATABASE_RESPONSE FINISHED and has no change event.
  /// </summary>
  public bool DatabaseRequested { get; set; }

  /// <summary>
  /// Set true by the ACK, FULL_STATUS, FIRMWARE_VERSION, calibration STATUS and completed-autofocus
  /// handlers; none of the handlers sets it false.
  /// </summary>
  public bool CommandReceived { get; set; }

  private bool _deviceBusy;

  public bool DeviceBusy
  {
    get => _deviceBusy;
    set
    {
      _deviceBusy = value;
      // Set true by GRAB_IMAGES, and false by a measurement result or by a completion GUI message.
      DeviceBusyUpdated?.Invoke(this, EventArgs.Empty);
    }
  }

  private bool _ledState;

  public bool LedState
  {
    get => _ledState;
    set
    {
      _ledState = value;
      // Set true by an ACK of WHITE and false by an ACK of BLACK.
      LedStateUpdated?.Invoke(this, EventArgs.Empty);
    }
  }

  private bool _measurementReceived;

  public bool MeasurementReceived
  {
    get => _measurementReceived;
    set
    {
      _measurementReceived = value;
      MeasurementReceivedUpdated?.Invoke(this, EventArgs.Empty);
    }
  }

  private bool _databaseReceived;

  public bool DatabaseReceived
  {
    get => _databaseReceived;
    set
    {
      _databaseReceived = value;
      DatabaseReceivedUpdated?.Invoke(this, EventArgs.Empty);
    }
  }

  /// <summary>
  /// Cleared at the start of each connect attempt, and holds the EndConnect exception when this
  /// socket fails to connect.
  /// </summary>
  public Exception MainSocketErrorStatus { get; private set; }

  public Exception ImageSocketErrorStatus { get; private set; }

  private Socket _mainSocket;
  private Socket _imageSocket;

  /// <summary>
  /// Runs synchronously and returns a completed task that is true only when both sockets connect.
  /// Both connects begin before either wait, so they run side by side, and each wait lasts up to
  /// five seconds. A socket that connects starts its reader thread even when the other fails, so a
  /// false result can leave one reader running.
  /// </summary>
  public Task<bool> StartCommunications(string serialNumber)
  {
    try
    {
      // Resolve the hostname using the .local mDNS convention
      var hostname = serialNumber + ".local";
      // The doubled braces inside the interpolated string leave a literal {hostname} placeholder,
      // which the logger fills from the argument.
      Logger.RLog.Info($"[TAMS] Resolving host: '{{hostname}}'", hostname);
      // First throws when the results hold no IPv4 address, and the outer catch turns that into
      // false. IPv6 entries are skipped because the sockets and IpStringToIntConverter work with
      // IPv4 text only.
      TamsAddress = Dns.GetHostEntry(hostname).AddressList
        .First(addr => addr.AddressFamily == AddressFamily.InterNetwork).ToString();
      Logger.RLog.Info($"[TAMS] Resolved IP: '{{address}}'", TamsAddress);
      Logger.RLog.Info($"[TAMS] Start Communications. IP: '{{address}}', main port: '{{mainport}}', image port: '{{imageport}}' ...", TamsAddress, TamsMainPort, TamsImagePort);
      var endPoint = new IPEndPoint(IPAddress.Parse(TamsAddress), TamsMainPort);
      var imageEndPoint = new IPEndPoint(IPAddress.Parse(TamsAddress), TamsImagePort);
      _mainSocket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      _imageSocket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      Logger.RLog.Info($"[TAMS] Attempting to connect main socket to '{{endpoint}}'", endPoint);
      var mainResult = _mainSocket.BeginConnect(endPoint, null, null);
      Logger.RLog.Info($"[TAMS] Attempting to connect image socket to '{{endpoint}}'", imageEndPoint);
      var imgResult = _imageSocket.BeginConnect(imageEndPoint, null, null);
      // wait for the async connection handshake (connection or times out)
      mainResult.AsyncWaitHandle.WaitOne(5000, true);
      imgResult.AsyncWaitHandle.WaitOne(5000, true);

      // Cleared before the handshakes, so errors from an earlier start do not carry into this
      // result.
      MainSocketErrorStatus = null;
      ImageSocketErrorStatus = null;
      // mainResult connection handshake
      try
      {
        // EndConnect throws when the connect failed, which is how a refused or unreachable
        // endpoint is caught and recorded.
        _mainSocket.EndConnect(mainResult);
        Logger.RLog.Info("[TAMS] Main socket connected successfully.");
      }
      catch (Exception mainEx)
      {
        MainSocketErrorStatus = mainEx;
        Logger.RLog.Error(mainEx, "[TAMS] Main socket connection failed.");
      }

      if (_mainSocket.Connected)
      {
        Logger.RLog.Info("[TAMS] Starting main data thread.");
        // The reader is started and not awaited, so StartCommunications returns while it runs.
        AsyncHelper.RunInThread(async () =>
        {
          await Wait_For_Main_Data(_mainSocket).ConfigureAwait(false);
        });
      }

      // imgResult connection handshake
      try
      {
        _imageSocket.EndConnect(imgResult);
        Logger.RLog.Info("[TAMS] Image socket connected successfully.");
      }
      catch (Exception imgEx)
      {
        ImageSocketErrorStatus = imgEx;
        Logger.RLog.Error(imgEx, "[TAMS] Image socket connection failed.");
      }

      if (_imageSocket.Connected)
      {
        Logger.RLog.Info("[TAMS] Starting image data thread.");
        AsyncHelper.RunInThread(async () =>
        {
          await Wait_For_Image_Data(_imageSocket).ConfigureAwait(false);
        });
      }

      if (MainSocketErrorStatus != null || ImageSocketErrorStatus != null)
      {
        if (MainSocketErrorStatus != null)
        {
          Logger.RLog.Error(MainSocketErrorStatus,
            "[TAMS] MainSocket communication start failed.");
        }

        if (ImageSocketErrorStatus != null)
        {
          Logger.RLog.Error(ImageSocketErrorStatus,
            "[TAMS] ImageSocket communication start failed.");
        }

        Logger.RLog.Info("[TAMS] StartCommunications returning false due to socket error.");
        return Task.FromResult(false);
      }

      Logger.RLog.Info("[TAMS] StartCommunication Success");
      return Task.FromResult(true);
    }
    catch (Exception e)
    {
      Logger.RLog.Error(e, "[TAMS] StartCommunication massively failed.");
      Logger.RLog.Info("[TAMS] StartCommunications returning false due to exception.");
      return Task.FromResult(false);
    }
  }

  /// <summary>
  /// Runs on another thread and finishes once both readers report Stopped, or after up to 60
  /// seconds for each. With shutdown true, SYSTEM_REQUEST STOP is sent first, while Send_Data still
  /// sees both threads Running. Status is set to Stopping before each socket is shut down, so the
  /// reader loop exits after its pending receive returns.
  /// </summary>
  public async Task Stop_Communications(bool shutdown)
  {
    await AsyncHelper.RunInThread(() =>
    {
      Logger.RLog.Info($"Stopping TAMS communication. Shutdown: {shutdown}, IP: {TamsAddress}, main port: {TamsMainPort}, image port: {TamsImagePort} ...");
      if (shutdown)
      {
        Send_Data(COMMAND.SYSTEM_REQUEST, SUBTYPE.STOP, "");
      }

      // A socket that is not connected is left alone and its status is unchanged, so the wait
      // below ends early only if that reader has already set Stopped; a reader still at Running
      // holds the wait for the full 60 seconds.
      if (_mainSocket?.Connected ?? false)
      {
        MainCommsThreadActive = CommsStatus.Stopping;
        _mainSocket.Shutdown(SocketShutdown.Both);
        _mainSocket.Disconnect(false);
      }

      if (_imageSocket?.Connected ?? false)
      {
        ImageCommsThreadActive = CommsStatus.Stopping;
        _imageSocket.Shutdown(SocketShutdown.Both);
        _imageSocket.Disconnect(false);
      }


      // Wait for the communications threads to stop
      SpinWait.SpinUntil(() => MainCommsThreadActive == CommsStatus.Stopped, 60000);
      SpinWait.SpinUntil(() => ImageCommsThreadActive == CommsStatus.Stopped, 60000);
      Logger.RLog.Info("TAMS communication stopped.");
    });
  }

  /// <summary>
  /// A receive buffer of fixed length, also passed as the state object to BeginReceive; a length of
  /// zero is allowed and occurs when nothing is buffered.
  /// </summary>
  internal class StateObject(int bufferLength)
  {
    internal readonly byte[] SBuffer = new byte[bufferLength];
  }

  /// <summary>
  /// Members count up from zero and travel as ints through Comunications_Wrapper, both in Send_Data
  /// and in parsed packets, so inserting or reordering members changes the value of every later
  /// one.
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

    ENDCOMMAND = 0xFFFF
  }

  /// <summary>
  /// The explicit starts 100, 150 and 1000 fix the later groups, so CC_TAMS_STD is 100 and
  /// EC_RM_TAMS_STD is 107. AF_Y_50 is given 16, the value SURFACE reaches by counting, so the two
  /// compare equal.
  /// </summary>
  public enum SUBTYPE

  {
    NO_SUBTYPE,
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

    ENDSUBTYPE = 0xFFFF,
    AF_Y_50 = 16
  }

  /// <summary>
  /// Parse_TCP_IP_Commands fills this struct in place through a pointer, so its field order and
  /// types fix its memory layout. Wait_For_Main_Data also uses its size, less the four-byte crc, as
  /// the header length to strip.
  /// </summary>
  public struct ROI_Packet

  {
    public uint length,
      sourceaddress,
      targetaddress;

    public char sequenceID;
    public COMMAND command;
    public SUBTYPE subtype;
    public char reserved1,
      reserved2,
      reserved3,
      reserved4;

    public uint crc;
  }

  /// <summary>
  /// Stopping is set only by Stop_Communications and makes a reader loop exit, after which the
  /// reader sets Stopped.
  /// </summary>
  public enum CommsStatus
  {
    Running,
    Stopping,
    Stopped
  }


  /// <summary>
  /// Reader loop for the command socket, run on its own thread until MainCommsThreadActive leaves
  /// Running. Received bytes go one at a time through Decode_Message, and each complete message is
  /// split into an ROI_Packet and a payload and handed to the command tree. Any exception ends the
  /// loop, requests a stop and marks the thread Stopped.
  /// </summary>
  private Task Wait_For_Main_Data(Socket socket)
  {
    try
    {
      // A socket that never connected has no LocalEndPoint; throwing sends it straight to the
      // catch, which stops communications.
      if (socket.LocalEndPoint == null)
      {
        throw new Exception("Socket cannot be null");
      }

      Logger.RLog.Info("TAMS Main Communications Thread Starting");
      MainCommsThreadActive = CommsStatus.Running;
      var dataStream = new List<byte>();
      while (MainCommsThreadActive == CommsStatus.Running)
      {
        if (socket.Poll(0, SelectMode.SelectRead))
        {
          // check to see if any bytes are available without actually reading them
          // a connection gracefully closed remotely will result in socket.Available returning zero
          var test = new byte[1];
          if (socket.Receive(test, SocketFlags.Peek) == 0)
          {
            Logger.RLog.Warning("[TAMS] Main socket closed by remote device. Initiating Comms shutdown.");
            // Not awaited: Stop_Communications runs elsewhere and waits for this loop to report
            // Stopped, which happens only after it sets Stopping and control leaves the loop.
            _ = Stop_Communications(false);
          }
        }

        // Sized to whatever is already buffered. When nothing is, the buffer is empty, EndReceive
        // returns zero and the loop goes round again.
        var state = new StateObject(socket.Available);
        var result = socket.BeginReceive(state.SBuffer, 0, state.SBuffer.Length, 0, null, state);
        result.AsyncWaitHandle.WaitOne();
        if (socket.EndReceive(result) == 0)
        {
          continue;
        }

        // The local IPv4 address packed as an int, passed to the parser as the source address.
        var sourceAddress = IpStringToIntConverter(((IPEndPoint)socket.LocalEndPoint).Address.ToString());

        // kissBuffer stays pinned for the whole chunk; each incoming byte is written to its first
        // slot and decoded on its own.
        var kissBuffer = new byte[Comunications_Wrapper.Get_Kiss_Buffer_Size() - 1];
        unsafe
        {
          fixed (byte* kissBuffP = kissBuffer)
          {
            foreach (var incomingByte in state.SBuffer)
            {
              *kissBuffP = incomingByte;
              // On -1, all of kissBuffer is appended to dataStream before the same byte is written
              // and decoded again, so dataStream keeps the buffer's earlier bytes. A result of
              // zero is treated as an incomplete message and the next byte is taken.
              var kissPacketLength = Comunications_Wrapper.Decode_Message(kissBuffP, 1);
              if (kissPacketLength == -1)
              {
                dataStream.AddRange(kissBuffer);
                *kissBuffP = incomingByte;
                kissPacketLength = Comunications_Wrapper.Decode_Message(kissBuffP, 1);
              }

              if (kissPacketLength == 0)
              {
                continue;
              }

              // Taking the length minus what dataStream already holds leaves dataStream at exactly
              // the reported length. For example, with 40 bytes held and a length of 100, the
              // first 60 bytes of kissBuffer are added; with nothing held, the first 100.
              dataStream.AddRange(kissBuffer.Take(kissPacketLength - dataStream.Count));

              ROI_Packet inputPacket;

              // ToArray makes a separate copy, which is pinned only for the parse call.
              fixed (byte* arr = dataStream.ToArray())
              {
                Comunications_Wrapper.Parse_TCP_IP_Commands(arr, sourceAddress, &inputPacket,
                  kissPacketLength);
              }

              // Removes the header (the struct's size less its crc field) from the front and four
              // crc bytes from the end, leaving only the payload. A message shorter than the
              // header plus four bytes makes RemoveRange throw, which ends the reader through the
              // outer catch.
              dataStream.RemoveRange(0, sizeof(ROI_Packet) - 4);
              dataStream.RemoveRange(dataStream.Count - 4, 4);
              // Copies are captured so the handler keeps this packet's values after dataStream is
              // cleared and inputPacket is reused. The handler runs on its own thread and is not
              // awaited, so decoding carries on at once.
              var inputPacketCache = inputPacket;
              var inputBytesCache = dataStream.ToArray();
              AsyncHelper.RunInThread(() => Kiss_Communications_Command_Tree(inputPacketCache, inputBytesCache));
              dataStream.Clear();
            }
          }
        } //unsafe
      } //while
    }
    catch (Exception e)
    {
      Logger.RLog.Error(e, "TAMS communication error.");
      _ = Stop_Communications(false);
    }

    MainCommsThreadActive = CommsStatus.Stopped;
    Logger.RLog.Info("TAMS main communication thread stopped.");
    return Task.CompletedTask;
  }

  private static int IpStringToIntConverter(string ipAddress)
  {
    var ipByte = ipAddress.Split('.');
    var parsed = new byte[ipByte.Length];
    var i = 0;
    foreach (var ipStr in ipByte)
    {
      parsed[i] = byte.Parse(ipStr);
      i++;
    }

    return BitConverter.ToInt32(parsed, 0);
  }

  /// <summary>
  /// Reader loop for the image socket, taking one byte per receive. A frame is a tag in angle
  /// brackets, then a byte count in square brackets, then that many payload bytes read in one go,
  /// then a carriage return that dispatches the tag and payload; '!' or '&lt;' resets the parse.
  /// For &lt;Img_Width&gt;[4]1280\r, dataLength collects "[4", which is cleaned to 4, four bytes
  /// are read, and ImageWidth becomes 1280.
  /// </summary>
  private Task Wait_For_Image_Data(Socket socket)
  {
    var HeaderStart = false;
    var isDataLengthParsed = false;
    var isDataParsed = false;
    var isDataHeaderFound = false;
    var isLengthHeaderFound = false;
    var dataHeader = "";
    var dataLength = "";
    var isDataTerminationFound = false;
    var isLengthTerminationFound = false;
    try
    {
      ImageCommsThreadActive = CommsStatus.Running;
      Logger.RLog.Info("TAMS Image Communications Thread Starting");
      // headerInfo holds the single byte of each receive. returnBytes starts empty, so a carriage
      // return before any payload dispatches an empty array.
      var headerInfo = new StateObject(1);
      var returnBytes = new StateObject(0);
      while (ImageCommsThreadActive == CommsStatus.Running)
      {
        if (socket.Poll(0, SelectMode.SelectRead))
        {
          // check to see if any bytes are available without actually reading them
          // a connection gracefully closed remotely will result in socket.Available returning zero
          var test = new byte[1];
          if (socket.Receive(test, SocketFlags.Peek) == 0)
          {
            Logger.RLog.Warning("[TAMS] Image socket closed by remote device. Initiating Comms shutdown.");
            _ = Stop_Communications(false);
          }
        }

        var result = socket.BeginReceive(headerInfo.SBuffer, 0, headerInfo.SBuffer.Length, SocketFlags.None, null,
          headerInfo);
        var waitSucceeded = result.AsyncWaitHandle.WaitOne();
        if (!waitSucceeded)
        {
          continue;
        }

        socket.EndReceive(result);
        switch ((char)headerInfo.SBuffer[0])
        {
          case '!':
            HeaderStart = true;
            isDataParsed = false;
            isDataLengthParsed = false;
            isDataHeaderFound = false;
            isLengthHeaderFound = false;
            isDataTerminationFound = false;
            isLengthTerminationFound = false;
            dataLength = "";
            dataHeader = "";
            break;
          case '\r':
            isDataParsed = true;
            HeaderStart = false;
            // Trim drops surrounding whitespace. A header ending in '>' is cut at its first '>',
            // so a repeated '>' such as <A>> still dispatches as <A>.
            var processIdentifier = dataHeader.Trim();
            if (processIdentifier.EndsWith('>'))
            {
              processIdentifier = processIdentifier.Substring(0, processIdentifier.IndexOf('>') + 1);
            }

            // After a failed payload read the header was reset to empty, so the next carriage
            // return matches no tag. Exceptions from the handler are outside the inner try and end
            // this thread through the outer catch.
            Image_Communications_Command_Tree(processIdentifier, returnBytes.SBuffer);
            break;
          case '<':
            HeaderStart = true;
            isDataParsed = false;
            isDataLengthParsed = false;
            isDataHeaderFound = false;
            isLengthHeaderFound = false;
            isDataTerminationFound = false;
            isLengthTerminationFound = false;
            dataLength = "";
            dataHeader = "";
            // Set after the reset, so the check below appends the '<' itself and tags come out as
            // <Img_Width>.
            isDataHeaderFound = true;
            break;
          case '>':
            // The closing '>' is appended here because the general append below stops once
            // isDataTerminationFound is set.
            dataHeader += Encoding.UTF8.GetString(headerInfo.SBuffer, 0, 1);
            isDataTerminationFound = true;
            break;
          case '[':
            isLengthHeaderFound = true;
            break;
          case ']':
            isLengthTerminationFound = true;
            break;
        }

        if (isDataHeaderFound && !isDataTerminationFound)
        {
          dataHeader += Encoding.UTF8.GetString(headerInfo.SBuffer, 0, 1);
        }

        // The '[' that opens the count is appended too; DataLengthRegex strips it before parsing.
        if (isDataHeaderFound && isDataTerminationFound && isLengthHeaderFound && !isLengthTerminationFound)
        {
          dataLength += Encoding.UTF8.GetString(headerInfo.SBuffer, 0, 1);
        }

        // Runs once per frame. isDataLengthParsed is set after the payload is read, so further
        // bytes before the carriage return trigger no second read.
        if (HeaderStart && isDataHeaderFound && isDataTerminationFound && isLengthHeaderFound &&
            isLengthTerminationFound && !isDataParsed && !isDataLengthParsed)
        {
          try
          {
            var dataLengthInt32 = int.Parse(DataLengthRegex().Replace(dataLength, ""));
            var offset = 0;
            returnBytes = new(dataLengthInt32);
            // A receive may return fewer bytes than asked, so reads continue from offset until the
            // full count is in. Each read gets three seconds, and a zero-byte read is treated as a
            // reset connection.
            while (offset < dataLengthInt32)
            {
              var i = socket.BeginReceive(returnBytes.SBuffer, offset, dataLengthInt32 - offset, SocketFlags.None,
                null, returnBytes);
              if (!i.AsyncWaitHandle.WaitOne(3000, true))
              {
                throw new TimeoutException();
              }

              var bytesRead = socket.EndReceive(i);
              if (bytesRead == 0)
              {
                throw new SocketException((int)SocketError.ConnectionReset);
              }

              offset += bytesRead;
            }

            isDataLengthParsed = true;
          }
          catch
          {
            // Any failure with the count or the payload (a bad number, a timeout, a closed
            // connection) clears the frame state, and the loop resumes with the next byte instead
            // of ending the thread.
            HeaderStart = false;
            isDataParsed = false;
            isDataLengthParsed = false;
            isDataHeaderFound = false;
            isLengthHeaderFound = false;
            isDataTerminationFound = false;
            isLengthTerminationFound = false;
            dataLength = "";
            dataHeader = "";
          }
        }
      }
    }
    catch (Exception e)
    {
      Logger.RLog.Warning(e, "Error has caused Image Comms Thread to EXIT");
      _ = Stop_Communications(false);
    }

    Logger.RLog.Info("Image Comms Thread EXIT");
    ImageCommsThreadActive = CommsStatus.Stopped;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Acts on one decoded packet by command and subtype, updating state and sometimes replying
  /// through Send_Data; combinations with no case are ignored. Each packet runs on its own thread,
  /// and any exception is logged and swallowed, so a bad payload never reaches the reader loop.
  /// </summary>
  private Task Kiss_Communications_Command_Tree(ROI_Packet inputPacket, byte[] inputData)
  {
    try
    {
      switch (inputPacket.command)
      {
        case COMMAND.ACK:
          switch (inputPacket.subtype)
          {
            // SCREEN and SURFACE ACKs record the screen state. CLEAR_COAT, E_COAT and R_MAT ACKs
            // mark the command as received, and WHITE and BLACK also set LedState.
            case SUBTYPE.SCREEN:
            case SUBTYPE.SURFACE:
              ScreenState = inputPacket.subtype;
              break;
            case SUBTYPE.CLEAR_COAT:
            case SUBTYPE.E_COAT:
            case SUBTYPE.R_MAT:
              _instance.CommandReceived = true;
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
        case COMMAND.GREETING_RESPONSE:
          // Only a greeting whose subtype is TAMS triggers the full-status settings request.
          if (inputPacket.subtype != SUBTYPE.TAMS)
          {
            break;
          }

          Send_Data(COMMAND.SETTINGS_REQUEST, SUBTYPE.FULL_STATUS, "");
          break;
        case COMMAND.TCPIP_CONNECTION_CHECK:
          Send_Data(COMMAND.TCPIP_CONNECTION_ACK, SUBTYPE.NO_SUBTYPE, "");
          break;
        case COMMAND.SYSTEM_RESPONSE:
          switch (inputPacket.subtype)
          {
            case SUBTYPE.STATUS:
              break;
            case SUBTYPE.FULL_STATUS:
              // The payload is BSON. Populate writes its keys onto this object's serializable
              // members, so serial_number, firmware and calibration_date fill the three
              // JsonProperty properties, and keys matching no member are skipped.
              using (var memStream = new MemoryStream(inputData))
              using (var reader = new Newtonsoft.Json.Bson.BsonDataReader(memStream))
              {
                var serializer = new JsonSerializer();
                serializer.Populate(reader, this);
              }

              _instance.CommandReceived = true;
              break;
            case SUBTYPE.END_GRABBING:
              break;
            case SUBTYPE.FIRMWARE_VERSION:
              _instance.Firmware = Encoding.ASCII.GetString(inputData);
              _instance.CommandReceived = true;
              break;
            case SUBTYPE.GUI_MESSAGE:
            {
              // A message counts as measurement completion when its text contains 36, 37 or 21
              // anywhere. Contains matches substrings, so text such as 136 also counts.
              var ret = Encoding.ASCII.GetString(inputData);
              if (!ret.Contains("36") && !ret.Contains("37") && !ret.Contains("21"))
                break;
              _instance.MeasurementReceived = true;
              _instance.DeviceBusy = false;
              break;
            }
          }

          break;
        case COMMAND.MEASUREMENT_RESPONSE:
          // responseOffset advances as each structure is read from the payload, so Init must be
          // read before ResultData.
          var responseOffset = 0;
          switch (inputPacket.subtype)
          {
            case SUBTYPE.STATUS:
            {
              responseOffset = 0;
              // Fills Project on the current _packet. A later GRAB_IMAGES replaces _packet and
              // drops it, so this Project reaches the result only if STATUS comes after
              // GRAB_IMAGES.
              var settingStructure = DataToStructure.ByteArrayToStructure<ProjectSettings>(inputData, ref responseOffset);
              _packet.Project = settingStructure;
              break;
            }
            case SUBTYPE.GRAB_IMAGES:
              // Starts a new measurement: a fresh packet and result, the device marked busy, and
              // MeasurementReceived cleared until the result arrives.
              _packet = new();
              _instance.LastTamsResult = new();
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
              // Each listed subtype begins with an InitialStructure. CC_TAMS_STD then goes through
              // HighGlossLayout, which also sets Spectrum. The rest go through
              // ParseMeasurementResponseStructure, which has no arm for EC_RM_ORI_STD and so gives
              // it a null ResultData.
              _packet.Init = DataToStructure.ByteArrayToStructure<InitialStructure>(inputData, ref responseOffset);
              _packet.Spectrum = null;
              _packet.ResultData = inputPacket.subtype == SUBTYPE.CC_TAMS_STD
                ? HighGlossLayout.Read(inputData, ref responseOffset, out _packet.Spectrum)
                : ParseMeasurementResponseStructure(inputPacket.subtype, inputData, ref responseOffset);
              _instance.LastTamsResult = ResultToMeasurementComponent.ConvertResult(_packet);
              _instance.Algorithm = _instance.LastTamsResult.ModuleId;
              // Image frames only set received flags; here they become result fields and the flags
              // are cleared. A frame must arrive before this result to join it, and one arriving
              // later joins the next result.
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

              // C1 is the mean of the two axes and is set only when both are present: C1X 0.4 and
              // C1Y 0.6 give 0.5.
              if (_instance.LastTamsResult.C1X is { } c1X && _instance.LastTamsResult.C1Y is { } c1Y)
              {
                _instance.LastTamsResult.C1 = (c1X + c1Y) / 2f;
              }

              if (_imageReceived)
              {
                _instance.LastTamsResult.SurfaceImage = EncodeGreyImage(_resultImage, "<Img_Result>");
                _imageReceived = false;
              }

              if (_mapReceived)
              {
                // The map carries the result's subtype number as AlgoType, for example 100 for
                // CC_TAMS_STD or 107 for EC_RM_TAMS_STD.
                _tamsMapProperties.AlgoType = (int)inputPacket.subtype;
                _instance.LastTamsResult.MapPlotData = _tamsMapProperties;
                _mapReceived = false;
              }

              // Set last, so listeners of MeasurementReceivedUpdated find LastTamsResult complete.
              _instance.DeviceBusy = false;
              _instance.MeasurementReceived = true;
              break;
          }

          break;
        case COMMAND.AUTOFOCUS_RESPONSE:
          switch (inputPacket.subtype)
          {
            case SUBTYPE.SCREEN:
            case SUBTYPE.SURFACE:
              // Responses come in pairs: the first marks autofocus started, and the second marks
              // it completed and sets CommandReceived. A started flag left over from an earlier
              // run makes the next first response read as completion, which ResetAutoFocusFlag
              // prevents.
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
          break;
        case COMMAND.DATABASE_RESPONSE:
          // Database records use their own offset and build a separate packet per record, so
          // DatabaseResult holds only the latest record.
          var dbOffSet = 0;
          switch (inputPacket.subtype)
          {
            case SUBTYPE.START:
              break;
            case SUBTYPE.STATUS:
              // Clears DatabaseReceived and replaces _packet with one holding only the project
              // settings, which each following CC_TAMS_STD record copies; any measurement packet
              // in progress is replaced as well.
              _instance.DatabaseReceived = false;
              responseOffset = 0;
              var settingStructure = DataToStructure.ByteArrayToStructure<ProjectSettings>(inputData, ref dbOffSet);
              _packet = new()
              {
                Project = settingStructure
              };
              break;
            case SUBTYPE.CC_TAMS_STD:
              var tmpPacket = new MeasurementResultPacket()
              {
                Init = DataToStructure.ByteArrayToStructure<InitialStructure>(inputData, ref dbOffSet),
                Project = _packet.Project
              };

              tmpPacket.ResultData = HighGlossLayout.Read(inputData, ref dbOffSet, out tmpPacket.Spectrum);
              var result = ResultToMeasurementComponent.ConvertResult(tmpPacket);
              _instance.DatabaseResult = result;
              // Set true for each record, so DatabaseReceivedUpdated fires once per record and
              // once more on FINISHED.
              _instance.DatabaseReceived = true;
              break;
            case SUBTYPE.FINISHED:
              _instance.DatabaseRequested = false;
              _instance.DatabaseReceived = true;
              break;
          }

          break;
        case COMMAND.CALIBRATION_RESPONSE:
          switch (inputPacket.subtype)
          {
            case SUBTYPE.STATUS:
              // Calibration STATUS carries the calibration date as ASCII text.
              _instance.CalibrationDate = Encoding.ASCII.GetString(inputData);
              _instance.CommandReceived = true;
              break;
            case SUBTYPE.SCREEN:
              break;
            case SUBTYPE.GLOSS:
              break;
          }

          break;
      }
    }
    catch (Exception e)
    {
      Logger.RLog.Error(e, "Communications error in communications command tree.");
    }

    return Task.CompletedTask;
  }

  /// <summary>
  /// Stores one image-socket frame by its tag and ignores unknown tags. Numbers are parsed from
  /// ASCII text with the current culture, so the decimal separator expected in &lt;Int_Time&gt;
  /// follows the machine's settings. Parse errors are not caught here; they reach
  /// Wait_For_Image_Data's outer catch, which ends the image thread and stops communications.
  /// </summary>
  private void Image_Communications_Command_Tree(string identifier, byte[] input)
  {
    switch (identifier)
    {
      case "<Img_Width>":
        TamsImageProperties.ImageWidth = int.Parse(new(Encoding.ASCII.GetChars(input)));
        break;
      case "<Img_Height>":
        TamsImageProperties.ImageHeight = int.Parse(new(Encoding.ASCII.GetChars(input)));
        break;
      case "<Int_Time>":
        TamsImageProperties.IntegrationTime = float.Parse(new(Encoding.ASCII.GetChars(input)));
        break;
      case "<Img_Data>":
        // Stores the frame's own buffer. Wait_For_Image_Data allocates a new buffer for each
        // frame, so later frames do not overwrite it.
        Instance.ImageLastFrame = input;
        Instance.IsImageUpdated = true;
        break;
      case "<CurvX_Map>":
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
        _mapColumns = int.Parse(new(Encoding.ASCII.GetChars(input)));
        break;
      case "<Map_Height>":
        _mapRows = int.Parse(new(Encoding.ASCII.GetChars(input)));
        break;
      case "<Alt_Map>":
        // The map arrives as doubles at 8 bytes each. The dimensions are already known
        // from <Map_Width> and <Map_Height>, so the conversion is a straight copy.
        if (_mapColumns is not { } columns || _mapRows is not { } rows)
        {
          Logger.RLog.Warning("Image width/height not set before receiving <Alt_Map>.");
          break;
        }

        // For example, 200 columns by 100 rows is 20000 cells and needs 160000 bytes. Longer input
        // is accepted, and its extra bytes are ignored.
        var mapCount = columns * rows;
        var mapBytes = mapCount * sizeof(double);
        if (input.Length < mapBytes)
        {
          Logger.RLog.Warning($"<Alt_Map> data too short. Expected {mapBytes} bytes, got {input.Length}.");
          break;
        }

        var altitudeMap = new double[mapCount];
        Buffer.BlockCopy(input, 0, altitudeMap, 0, mapBytes);
        var result = DoubleArrayToFloatArray.ToFloatArray(altitudeMap);
        // Pixel size and data unit are fixed in code, not read from the frame. AlgoType is filled
        // in when the measurement result arrives.
        _tamsMapProperties = new(result)
        {
          Columns = columns,
          Rows = rows,
          MaxValue = result.Max(),
          MinValue = result.Min(),
          PixelSizeX = 0.037d, //in mm
          PixelSizeY = 0.037d, //in mm
          DataUnit = 1E-5f,
          NumericType = 0,
        };
        _mapReceived = true;
        break;
    }
  }

  /// <summary>
  /// Sends one command on the main socket, but only while both reader threads are Running;
  /// otherwise it logs and returns. The UTF-8 payload is copied to the start of an array 100 bytes
  /// longer than it, Generate_Command builds the message in that array through a pointer, and the
  /// whole array is sent. Errors are logged, not thrown, so the caller gets no failure signal.
  /// </summary>
  public unsafe void Send_Data(COMMAND command, SUBTYPE subtype, string dataString)
  {
    if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
    {
      Logger.RLog.Warning("Attempted to send command while main communication thread is not running.");
      return;
    }

    if (_mainSocket?.LocalEndPoint != null)
    {
      try
      {
        var data = Encoding.UTF8.GetBytes(dataString);
        // Both addresses are packed by IpStringToIntConverter, the same packing the reader uses
        // for the source address.
        var srcIp = IpStringToIntConverter(((IPEndPoint)_mainSocket.LocalEndPoint).Address.ToString());
        var dstIp = IpStringToIntConverter(TamsAddress);
        byte[] sendBuffer;
        if (data.Length != 0)
        {
          sendBuffer = new byte[100 + data.Length];
          Array.Copy(data, 0, sendBuffer, 0, data.Length);
          fixed (byte* genBufPtr = sendBuffer)
          {
            Comunications_Wrapper.Generate_Command(srcIp, dstIp, (int)command, (int)subtype, genBufPtr,
              data.Length);
          }
        }
        else
        {
          sendBuffer = new byte[100];
          fixed (byte* genBufPtr = sendBuffer)
          {
            Comunications_Wrapper.Generate_Command(srcIp, dstIp, (int)command, (int)subtype, genBufPtr, 0);
          }
        }

        _mainSocket.Send(sendBuffer);
      }
      catch (Exception e)
      {
        Logger.RLog.Error(e, "Cannot send command and or data string");
      }
    }
  }

  /// <summary>
  /// Works like the string overload but takes raw bytes. A null array fails at data.Length inside
  /// the try and is only logged.
  /// </summary>
  public unsafe void Send_Data(COMMAND command, SUBTYPE subtype, byte[] data)
  {
    if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
    {
      Logger.RLog.Warning("Attempted to send command while main communication thread is not running.");
      return;
    }

    if (_mainSocket?.LocalEndPoint != null)
    {
      try
      {
        var srcIp = IpStringToIntConverter(((IPEndPoint)_mainSocket.LocalEndPoint).Address.ToString());
        var dstIp = IpStringToIntConverter(TamsAddress);
        byte[] sendBuffer;
        if (data.Length != 0)
        {
          sendBuffer = new byte[100 + data.Length];
          Array.Copy(data, 0, sendBuffer, 0, data.Length);
          fixed (byte* genBufPtr = sendBuffer)
          {
            Comunications_Wrapper.Generate_Command(srcIp, dstIp, (int)command, (int)subtype, genBufPtr,
              data.Length);
          }
        }
        else
        {
          sendBuffer = new byte[100];
          fixed (byte* genBufPtr = sendBuffer)
          {
            Comunications_Wrapper.Generate_Command(srcIp, dstIp, (int)command, (int)subtype, genBufPtr, 0);
          }
        }

        _mainSocket.Send(sendBuffer);
      }
      catch (Exception e)
      {
        Logger.RLog.Error(e, "Cannot send command and or data array");
      }
    }
  }

  /// <summary>
  /// Keeps only digits, spaces and hyphens, so "[1234" becomes "1234" before int.Parse. A leftover
  /// hyphen can give a negative count, which fails when the buffer is allocated and resets the
  /// frame.
  /// </summary>
  [GeneratedRegex("[^0-9 -]")]
  private static partial Regex DataLengthRegex();

  /// <summary>
  /// Read at lifecycle shutdown, which waits up to 20 seconds for the process to exit before
  /// killing it.
  /// </summary>
  public Process TamsProcess { get; set; } = null;
  /// <summary>
  /// The image thread sets each flag when its frame arrives, and the measurement-result handler
  /// clears it once the data is moved into LastTamsResult.
  /// </summary>
  bool _mapReceived;
  bool _imageReceived;
  bool _curvatureXImageReceived;
  bool _curvatureYImageReceived;

  /// <summary>
  /// Writes the ASCII text unchanged to the image socket, with no framing. It still needs both
  /// reader threads Running, and Send errors are not caught here, so they reach the caller.
  /// </summary>
  public void SendASCIICommand(string command)
  {
    if (MainCommsThreadActive != CommsStatus.Running || ImageCommsThreadActive != CommsStatus.Running)
    {
      Logger.RLog.Warning("Attempted to send ASCII command while main communication thread is not running.");
      return;
    }

    if (_imageSocket?.LocalEndPoint != null)
    {
      var data = Encoding.ASCII.GetBytes(command);
      _imageSocket.Send(data);
    }
  }

  /// <summary>
  /// AlgorithmCommandFor runs before anything is sent, so a surface type other than CLEAR_COAT,
  /// E_COAT or R_MAT throws without sending either command. The settings request carrying the
  /// surface type goes first, then the algorithm command.
  /// </summary>
  public void ConfigureDevice(SUBTYPE surfacetype, SUBTYPE algorithm)
  {
    var apply = AlgorithmCommandFor(surfacetype);
    Send_Data(COMMAND.SETTINGS_REQUEST, surfacetype, "");
    Send_Data(apply, algorithm, "");
  }

  internal static COMMAND AlgorithmCommandFor(SUBTYPE surfaceType) =>
    surfaceType switch
    {
      SUBTYPE.CLEAR_COAT => COMMAND.ALGO_CC,
      SUBTYPE.E_COAT => COMMAND.ALGO_EC,
      SUBTYPE.R_MAT => COMMAND.ALGO_RM,
      _ => throw new ArgumentOutOfRangeException(nameof(surfaceType), surfaceType,
        "Not a TAMS surface type; expected CLEAR_COAT, E_COAT or R_MAT."),
    };

  /// <summary>
  /// Chooses a layout from the byte count against the map size: cells times eight means doubles,
  /// and cells alone means one byte per cell. A 100 by 50 map has 5000 cells, so 40000 bytes are
  /// read as doubles and 5000 as bytes. Any other size, or unknown map dimensions, logs a warning
  /// and gives null.
  /// </summary>
  private float? CurvatureStandardDeviation(byte[] raw)
  {
    if (raw is not { Length: > 0 })
    {
      return null;
    }

    if (_mapColumns is { } columns && _mapRows is { } rows)
    {
      var cells = columns * rows;

      if (cells * sizeof(double) == raw.Length)
      {
        return ImageManipulation.CalculateDoubleMapStandardDeviation(raw, cells);
      }

      if (cells == raw.Length)
      {
        return ImageManipulation.Calculate8BitGreyImageStandardDeviation(raw);
      }
    }

    Logger.RLog.Warning($"A curvature map of {raw.Length} bytes matches no known layout for a {_mapColumns} x {_mapRows} map; C-1 was not calculated.");
    return null;
  }

  /// <summary>
  /// A camera match wins over a map match, so a map whose byte count equals the camera's width
  /// times height is encoded at camera size. With a 1280 by 1024 camera, a 1310720-byte frame is
  /// encoded at that size, while a 100 by 50 map of 40000 bytes is scaled to grey first.
  /// </summary>
  private byte[] EncodeGreyImage(byte[] raw, string tag)
  {
    if (raw is not { Length: > 0 })
    {
      return null;
    }

    // A camera image is one byte a pixel; a map may also arrive as doubles at eight
    // bytes a cell. The byte count decides which layout applies. The camera image's
    // dimensions are tried first, then the map's.
    if (TamsImageProperties is { ImageWidth: { } imageWidth, ImageHeight: { } imageHeight }
        && imageWidth * imageHeight == raw.Length)
    {
      return PngEncoder.EncodeGray8(raw, imageWidth, imageHeight);
    }

    if (_mapColumns is { } columns && _mapRows is { } rows)
    {
      var cells = columns * rows;

      if (cells == raw.Length)
      {
        return PngEncoder.EncodeGray8(raw, columns, rows);
      }

      if (cells * sizeof(double) == raw.Length)
      {
        return PngEncoder.EncodeGray8(ScaleDoublesToGrey(raw, cells), columns, rows);
      }
    }

    Logger.RLog.Warning($"{tag} is {raw.Length} bytes, which matches neither the camera image ({TamsImageProperties?.ImageWidth} x {TamsImageProperties?.ImageHeight}) nor the map ({_mapColumns} x {_mapRows}); the image was not stored.");
    return null;
  }

  /// <summary>
  /// Stretches the finite values linearly so the smallest becomes 0 and the largest 255: 2, 4 and 6
  /// give 0, 128 and 255, with 127.5 rounding to even. NaN and infinities become 0, and so does
  /// every cell when all values are equal or none is finite. raw must hold at least cells times
  /// eight bytes, or BlockCopy throws.
  /// </summary>
  public static byte[] ScaleDoublesToGrey(byte[] raw, int cells)
  {
    var values = new double[cells];
    Buffer.BlockCopy(raw, 0, values, 0, cells * sizeof(double));
    var min = double.MaxValue;
    var max = double.MinValue;
    foreach (var value in values)
    {
      if (double.IsFinite(value))
      {
        min = Math.Min(min, value);
        max = Math.Max(max, value);
      }
    }

    var grey = new byte[cells];
    if (min > max)
    {
      return grey;
    }

    var range = max - min;
    for (var i = 0; i < cells; i++)
    {
      var value = values[i];
      if (double.IsFinite(value))
      {
        grey[i] = range <= 0d ? (byte)0 : (byte)Math.Clamp(Math.Round((value - min) / range * 255d), 0d, 255d);
      }
    }

    return grey;
  }

  /// <summary>
  /// Encodes the last live frame at the camera's size. With no frame, or an unknown width or
  /// height, it returns an empty array that is still labelled image/png. The frame's length is not
  /// checked against width times height here.
  /// </summary>
  public (byte[] bytes, string contentType) GetImage()
  {
    var latest = Instance.ImageLastFrame;
    if (latest is null || TamsImageProperties is not { ImageWidth: { } width, ImageHeight: { } height })
    {
      return ([], "image/png");
    }

    return (PngEncoder.EncodeGray8(latest, width, height), "image/png");
  }

  /// <summary>
  /// Resets the auto focus flags.
  /// </summary>
  public void ResetAutoFocusFlag()
  {
    // Call this before starting autofocus: clearing _autoFocusStarted makes the next
    // AUTOFOCUS_RESPONSE count as the first of the pair.
    _autoFocusStarted = false;
    _autoFocusCompleted = false;
  }

  /// <summary>
  /// Indicates if auto focus has completed.
  /// </summary>
  public bool IsAutoFocusComplete() => _autoFocusCompleted;

  /// <summary>
  /// Maps each listed subtype to its structure type and advances responseOffset past it. Subtypes
  /// without an arm, EC_RM_ORI_STD among them, give null and leave the offset unchanged.
  /// </summary>
  private static object ParseMeasurementResponseStructure(SUBTYPE subtype, byte[] inputData, ref int responseOffset) =>
    subtype switch
    {
      SUBTYPE.EC_RM_TAMS_STD => DataToStructure.ByteArrayToStructure<ECoatStandardStructure>(inputData,
        ref responseOffset),
      SUBTYPE.EC_RM_VW_STD => DataToStructure.ByteArrayToStructure<ECoatVWStructure>(inputData, ref responseOffset),
      SUBTYPE.EC_RM_GM_STD => DataToStructure.ByteArrayToStructure<ECoatGMStructure>(inputData, ref responseOffset),
      SUBTYPE.EC_RM_O_ROUGH => DataToStructure.ByteArrayToStructure<ORoughStructure>(inputData, ref responseOffset),
      SUBTYPE.EC_RM_WS_BANDS => DataToStructure.ByteArrayToStructure<ECoatWavescanStructure>(inputData,
        ref responseOffset),
      SUBTYPE.EC_RM_DAIMLER => DataToStructure.ByteArrayToStructure<DaimlerStructure>(inputData, ref responseOffset),
      _ => null,
    };
}
