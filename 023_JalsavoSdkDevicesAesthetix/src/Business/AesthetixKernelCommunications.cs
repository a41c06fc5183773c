/*
 * Holds the one shared connection to the kernel: two loopback TCP sockets, a main command socket
 * and an image socket, each drained by its own thread started from StartCommunications.
 * Main-socket bytes are decoded by the native wrapper into ROI_Packet headers plus payloads, and
 * each packet is handled on a separate thread by ProcessCommunicationsCommand. A measurement is
 * assembled across both sockets. MEASUREMENT_RESPONSE/START creates LastAesthetixResult, the image
 * thread fills its images, and FINISHED merges the BSON values, waits for the listed images and
 * derives the 3D plot data before setting MeasurementReceived. Full-status replies replace
 * AesthetixDeviceSettings and can trigger a one-time license download and kernel restart. Outgoing
 * commands go through SendData, which has the native wrapper build each packet.
 */
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.SeltaVex.Services.Network;
using Jalsavo.SeltaVex.Services.Processes;
using Jalsavo.Sdk.Devices.Aesthetix.Business.DTOs;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using RIL_Comms_Wrapper;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public partial class AesthetixKernelCommunications
{
    /// <summary>
    /// Created lazily by Instance under _lock.
    /// </summary>
    private static AesthetixKernelCommunications? _instance;
    /// <summary>
    /// Static, so it persists for the life of the process. Once it is true, StopExistingInstance
    /// waits for old processes to exit before killing them.
    /// </summary>
    private static bool _kernelHasBeenStartedOnce;

    /// <summary>
    /// Only the first assigned lifecycle is kept; see the Lifecycle setter.
    /// </summary>
    [AllowNull]
    [MaybeNull]
    private static ILifecycle _lifecycle;

    // Image streaming
    private byte[] _aspecImageLastFrame;
    /// <summary>
    /// The aspec and spec fields hold the latest raw live-view frame, its header size and its
    /// arrival time. The image thread writes them and GetImage reads them, always under _aspecLock
    /// or _specLock respectively.
    /// </summary>
    private DateTimeOffset _aspecImageLastUpdateTime;
    private int _aspecImageWidth;
    private int _aspecImageHeight;

    private byte[] _specImageLastFrame;
    private DateTimeOffset _specImageLastUpdateTime;
    private int _specImageWidth;
    private int _specImageHeight;

    /// <summary>
    /// _lock guards singleton creation only; the other two locks guard the live-view caches.
    /// </summary>
    private static readonly Lock _lock = new Lock();
    private static readonly Lock _aspecLock = new Lock();
    private static readonly Lock _specLock = new Lock();

    /// <summary>
    /// Built once by reflection. Every byte[] or List&lt;byte[]&gt; property of
    /// AesthetixCompositeResultDto with a DbInfo attribute maps its name to the attribute's
    /// DbLocationName. StoreImage and StoreImageInList use that name as the key for raw bytes,
    /// scales, crops and light sources. Properties without the attribute still get their PNG but
    /// none of that metadata.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ImagePropertyToDbLocationName =
        typeof(AesthetixCompositeResultDto).GetProperties()
            .Where(p => (p.PropertyType == typeof(byte[]) || p.PropertyType == typeof(List<byte[]>)) && p.GetCustomAttribute<DbInfo>() != null)
            .ToDictionary(p => p.Name, p => p.GetCustomAttribute<DbInfo>()!.DbLocationName);

    /// <summary>
    /// Receive buffer passed as the async state; its size is fixed at construction.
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
    /// Lifecycle event handler
    /// </summary>
    public static ILifecycle Lifecycle
    {
        // Only the first assignment takes effect; later ones return without subscribing again, so
        // LifecycleShutdown is hooked once. Reading Instance here creates the singleton if needed.
        set
        {
            if (_lifecycle != null)
                return;

            _lifecycle = value;
            _lifecycle.Shutdown += Instance.LifecycleShutdown;
        }
    }

    /// <summary>
    /// Sends the stop command and closes the sockets first, then gives the kernel up to 20 s to
    /// exit before killing it. When KernelProcess is already null, the condition never becomes
    /// true. The wait then lasts the full 20 s, and the null-conditional Kill does nothing.
    /// </summary>
    private async Task LifecycleShutdown(object? sender, EventArgs e)
    {
        await StopCommunications(true);

        //Wait 20 seconds for the kernel to exit before issuing a kill.
        if (!SpinWait.SpinUntil(() => KernelProcess?.HasExited == true, 20000))
        {
            KernelProcess?.Kill();
        }

        await Task.Delay(1000);
    }

    /// <summary>
    /// Singleton
    /// </summary>
    public static AesthetixKernelCommunications Instance
    {
        get
        {
            using (Lock.Scope scope = _lock.EnterScope())
            {
                // The lock ensures concurrent first reads create only one instance.
                return _instance ??= new AesthetixKernelCommunications();
            }
        }
    }

    /// <summary>
    /// True only once a status update has reported connected hardware and a non-empty serial
    /// number.
    /// </summary>
    public bool IsHardwareConnectedAndLoaded => IsHardwareConnected && !string.IsNullOrEmpty(SerialNumber);

    /// <summary>
    /// Device settings
    /// </summary>
    public AesthetixDeviceSettings? AesthetixDeviceSettings { get; private set; }

    /// <summary>
    /// Reads false until a status update has populated the settings.
    /// </summary>
    public bool IsHardwareConnected => AesthetixDeviceSettings?.IsHardwareConnected ?? false;

    public string? SerialNumber => AesthetixDeviceSettings?.SerialNumber;

    /// <summary>
    /// Last Measurement received
    /// </summary>
    public AesthetixCompositeResultDto? LastAesthetixResult { get; private set; }

    /// <summary>
    /// Each flag is set true by the image thread whenever a frame from that source is cached.
    /// </summary>
    public bool IsAspecImageUpdated { get; set; }
    public bool IsSpecImageUpdated { get; set; }

    public bool IsLiveViewActive { get; set; }

    /// <summary>
    /// The calibration flags are set from a packet-handling thread and polled elsewhere. The
    /// volatile backing fields make each read see the latest write.
    /// </summary>
    private volatile bool _calibrationFinished;
    public bool CalibrationFinished
    {
        get => _calibrationFinished;
        set => _calibrationFinished = value;
    }

    private volatile bool _calibrationFailed;
    public bool CalibrationFailed
    {
        get => _calibrationFailed;
        set => _calibrationFailed = value;
    }

    /// <summary>
    /// Set true after a FINISHED measurement has been fully processed.
    /// </summary>
    public bool MeasurementReceived { get; set; } = false;

    /// <summary>
    /// Communications exception event handler
    /// </summary>
    public event EventHandler<Exception> CommunicationError;

    /// <summary>
    /// Kernel starting event handler
    /// </summary>
    public event EventHandler KernelStarting;

    /// <summary>
    /// Kernel started event handler
    /// </summary>
    public event EventHandler KernelStarted;

    /// <summary>
    /// Kernel stopped event handler
    /// </summary>
    public event EventHandler KernelStopped;

    /// <summary>
    /// Full path of the license file in the settings folder. PrepareLicenseFile sets it, and a
    /// license update downloads into it.
    /// </summary>
    private string _halconLicenseFile;

    /// <summary>
    /// Start-up loop flags: the stage 3 output line clears _kernelStarting, and any standard-error
    /// line sets _kernelError.
    /// </summary>
    private bool _kernelStarting;
    private bool _kernelError;
    /// <summary>
    /// Limits the license download to once per normal start; see StartUpKernelProcess and
    /// FullStatusUpdateResponse.
    /// </summary>
    private bool _licenseCheckDownloadExecuted;

    /// <summary>
    /// Halcon and device communication library
    /// </summary>
    public string KernelStage;

    /// <summary>
    /// True while no kernel process is running. The exit and error handlers set it, and start-up
    /// clears it before launch.
    /// </summary>
    public bool KernelClosed = true;

    /// <summary>
    /// Each reader loop runs while its status is Running. StopCommunications sets Stopping, and the
    /// thread sets Stopped when it exits. These are plain fields written and read on different
    /// threads.
    /// </summary>
    public CommsStatus MainCommsThreadActive = CommsStatus.Stopped;
    public CommsStatus ImageCommsThreadActive = CommsStatus.Stopped;

    /// <summary>
    /// Created anew by each StartCommunications call; SendData and the main reader thread both use
    /// it.
    /// </summary>
    private Socket _kernelMainSocket;

    /// <summary>
    /// Holds the connect exception from the last attempt, or null. StartKernel logs it on failure.
    /// </summary>
    public Exception KernelMainSocketErrorStatus { get; private set; }

    /// <summary>
    /// Both sockets use loopback only. The ports start at the defaults below, but
    /// StartUpKernelProcess may replace them with system-assigned ones.
    /// </summary>
    public const string KernelAddress = "127.0.0.1";
    public const int DefaultKernelMainPort = 45681;
    /// <summary>
    /// Set by StartUpKernelProcess from the port reservation. The kernel command line and
    /// StartCommunications both read it.
    /// </summary>
    public int KernelMainPort = DefaultKernelMainPort;

    public const int DefaultKernelImagePort = 45680;
    public int KernelImagePort = DefaultKernelImagePort;

    private Socket _kernelImageSocket;

    public Exception KernelImageSocketErrorStatus { get; private set; }

    /// <summary>
    /// Saved by StartKernel so that FullStatusUpdateResponse can restart the kernel after a license
    /// download.
    /// </summary>
    private string _applicationPath;
    private string _settingsPath;
    private string _logPath;

    /// <summary>
    /// Start communications threads
    /// </summary>
    /// <returns></returns>
    public Task<bool> StartCommunications()
    {
        // KernelStarting is raised on every attempt before anything can fail; KernelStarted is
        // raised only on full success.
        KernelStarting?.Invoke(this, EventArgs.Empty);

        try
        {
            RLog.Info($"Starting Aesthetix kernel communication. IP: {KernelAddress}, main port: {KernelMainPort}, image port: {KernelImagePort}...");

            IPEndPoint mainEndPoint = new(IPAddress.Parse(KernelAddress), KernelMainPort);
            IPEndPoint imageEndPoint = new(IPAddress.Parse(KernelAddress), KernelImagePort);

            _kernelMainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _kernelImageSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Both connects start together, and each wait is bounded at 1 s. The waits' results
            // are not checked, because EndConnect below raises any connect error.
            IAsyncResult mainResult = _kernelMainSocket.BeginConnect(mainEndPoint, null, null);
            IAsyncResult imageResult = _kernelImageSocket.BeginConnect(imageEndPoint, null, null);

            mainResult.AsyncWaitHandle.WaitOne(1000, true);
            imageResult.AsyncWaitHandle.WaitOne(1000, true);

            KernelMainSocketErrorStatus = null;
            KernelImageSocketErrorStatus = null;

            try { _kernelMainSocket.EndConnect(mainResult); }
            catch (Exception ex) { KernelMainSocketErrorStatus = ex; }

            // A reader thread starts for each socket that connected, independently of the other.
            // If only one socket connects, its thread keeps running while the method reports
            // failure.
            if (_kernelMainSocket.Connected)
                AsyncHelper.RunInThread(() => { return WaitForMainData(_kernelMainSocket); });

            try { _kernelImageSocket.EndConnect(imageResult); }
            catch (Exception ex) { KernelImageSocketErrorStatus = ex; }

            if (_kernelImageSocket.Connected)
                AsyncHelper.RunInThread(() => { return Wait_For_Image_Data(_kernelImageSocket); });

            // The error fields are cleared at the start of each attempt, so only errors from this
            // start make this report failure.
            if (KernelMainSocketErrorStatus != null || KernelImageSocketErrorStatus != null)
            {
                if (KernelMainSocketErrorStatus != null)
                {
                    RLog.Error(KernelMainSocketErrorStatus, "Aesthetix KernelMainSocket communication start failed.");
                }
                if (KernelImageSocketErrorStatus != null)
                {
                    RLog.Error(KernelImageSocketErrorStatus, "Aesthetix KernelImageSocket communication start failed.");
                }
                // Returns false without raising KernelStarted; StartKernel then logs the stored
                // socket errors.
                return Task.FromResult(false);
            }

            RLog.Info("Aesthetix kernel communication started successfully");
            KernelStarted?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Aesthetix kernel communication massively failed.");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Stop communications threads
    /// </summary>
    /// <param name="shutdown"></param>
    /// <returns></returns>
    private async Task StopCommunications(bool shutdown)
    {
        // Runs on a worker thread because the waits below can block for up to 60 s each.
        await AsyncHelper.RunInThread(() =>
        {
            RLog.Info($"Stopping Aesthetix Kernel communication. Shutdown: {shutdown}, IP: {KernelAddress}, main port: {KernelMainPort}, image port: {KernelImagePort}...");

            // With shutdown set, the kernel is told to stop before the sockets go away, while the
            // main socket is still connected for SendData.
            if (shutdown)
                SendData(COMMAND.SYSTEM_REQUEST, SUBTYPE.STOP, "");

            // Setting Stopping before shutting the socket down lets the reader loop exit when its
            // blocked receive returns, instead of looping again. A socket that is not connected is
            // skipped, and its status is left unchanged.
            if (_kernelMainSocket?.Connected == true)
            {
                MainCommsThreadActive = CommsStatus.Stopping;
                _kernelMainSocket.Shutdown(SocketShutdown.Both);
                _kernelMainSocket.Disconnect(false);
            }

            if (_kernelImageSocket?.Connected == true)
            {
                ImageCommsThreadActive = CommsStatus.Stopping;
                _kernelImageSocket.Shutdown(SocketShutdown.Both);
                _kernelImageSocket.Disconnect(false);
            }
            // Waits up to 60 s for each reader thread to report Stopped. A reader that already
            // stopped, or never started, still has Stopped, so its wait returns at once.
            SpinWait.SpinUntil(() => MainCommsThreadActive == CommsStatus.Stopped, 60000);
            SpinWait.SpinUntil(() => ImageCommsThreadActive == CommsStatus.Stopped, 60000);

            RLog.Info("Aesthetix Kernel communication stopped.");
        });
    }

    private static int IpStringToIntConverter(string ipAddress)
    {
        string[] ipAddressArray = ipAddress.Split('.');
        byte[] ipBytes = new byte[ipAddressArray.Length];
        int counter = 0;
        foreach (var ipPart in ipAddressArray)
        {
            ipBytes[counter] = Byte.Parse(ipPart);
            counter++;
        }
        return BitConverter.ToInt32(ipBytes, 0);
    }

    /// <summary>
    /// Main-socket reader loop. Bytes go one at a time through the native decoder. A completed
    /// message is parsed into an ROI_Packet, stripped of header and CRC, and handed to
    /// ProcessCommunicationsCommand on its own thread. decodedList carries partial message data
    /// across reads.
    /// </summary>
    private unsafe Task WaitForMainData(Socket socket)
    {
        try
        {
            // An unbound socket has no local address to pass to the packet parser, so the thread
            // stops at once.
            if (socket.LocalEndPoint == null)
            {
                throw new Exception("Socket cannot be null.");
            }

            RLog.Info("Aesthetix Main Communications Thread Starting");

            MainCommsThreadActive = CommsStatus.Running;

            List<byte> decodedList = new List<byte>();

            while (MainCommsThreadActive == CommsStatus.Running)
            {
                // Same closed-peer check as the image loop: a readable socket whose peek returns 0
                // bytes triggers StopCommunications without the stop command.
                if (socket.Poll(0, SelectMode.SelectRead))
                {
                    byte[] buff = new byte[1];
                    if (socket.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        StopCommunications(false);
                    }
                }

                // The buffer is sized to whatever is already buffered, so one receive drains it.
                // The wait has no timeout.
                StateObject so = new StateObject(socket.Available);
                IAsyncResult ar = socket.BeginReceive(so.SBuffer, 0, so.SBuffer.Length, SocketFlags.None, null, so);
                ar.AsyncWaitHandle.WaitOne();

                // A zero-length read decodes nothing, and the loop re-checks its status and polls
                // again.
                int len = socket.EndReceive(ar);
                if (len != 0)
                {
                    // The local address, packed as above, is passed to the packet parser for every
                    // message.
                    int address = IpStringToIntConverter(((IPEndPoint)socket.LocalEndPoint).Address.ToString());
                    // Scratch buffer one byte smaller than the size the wrapper reports; the
                    // decoder fills it as a message is built.
                    byte[] commandDecodedBuffer = new byte[(Comunications_Wrapper.Get_Kiss_Buffer_Size() - 1)];
                    foreach (byte inputByte in so.SBuffer)
                    {
                        int bufferSize;
                        fixed (byte* decodedBufferPointer = commandDecodedBuffer)
                        {
                            decodedBufferPointer[0] = inputByte;
                            // Each input byte is written to the first slot and run through the
                            // native decoder on its own, with length 1.
                            bufferSize = Comunications_Wrapper.Decode_Message(decodedBufferPointer, 1);

                            // A return of -1 appends the whole scratch buffer to decodedList and
                            // decodes the same byte again. When the message completes, the
                            // subtraction below then takes only the bytes beyond those already
                            // appended.
                            if (bufferSize == -1)
                            {
                                decodedList.AddRange(commandDecodedBuffer);
                                decodedBufferPointer[0] = inputByte;
                                bufferSize = Comunications_Wrapper.Decode_Message(decodedBufferPointer, 1);
                            }

                            // A non-zero size means a message is complete, and bufferSize is its
                            // total length. For example, with 64 bytes already appended and
                            // bufferSize 100, the remaining 36 bytes are taken from the scratch
                            // buffer.
                            if (bufferSize != 0)
                            {
                                decodedList.AddRange(commandDecodedBuffer.Take(bufferSize - decodedList.Count));
                                ROI_Packet packet = new();
                                fixed (byte* byteDataPointer = decodedList.ToArray())
                                {

                                    // Fills packet with the message's header fields. Afterwards
                                    // the header is cut from decodedList: with three UInt32s, a
                                    // 2-byte char, two int-based enums, four chars and a final
                                    // UInt32 laid out sequentially, sizeof(ROI_Packet) is 36, so
                                    // 32 bytes go. The last 4 bytes go as CRC.
                                    Comunications_Wrapper.Parse_TCP_IP_Commands(byteDataPointer, address, &packet, bufferSize);
                                }

                                // Remove packet header
                                decodedList.RemoveRange(0, sizeof(ROI_Packet) - 4);
                                // Remove CRC (currently always written as 32 bit even if configured to NONE)
                                decodedList.RemoveRange(decodedList.Count - 4, 4);

                                // Copies are taken so the handler thread keeps its data after
                                // decodedList is cleared for the next message.
                                ROI_Packet inputPacket = packet;
                                byte[] inputBytes = decodedList.ToArray();

                                // Each packet is handled on its own thread without waiting, so the
                                // reader keeps draining the socket, and packets may be handled
                                // concurrently.
                                AsyncHelper.RunInThread(() => { return ProcessCommunicationsCommand(inputPacket, inputBytes); });
                                decodedList.Clear();
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Aesthetix kernel communication error.");
        }

        // Reached on a normal stop or after any exception, so StopCommunications and StopKernel
        // see Stopped once the loop has ended.
        MainCommsThreadActive = CommsStatus.Stopped;

        RLog.Info("Aesthetix main communication thread stopped.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Life cycle of each reader thread.
    /// </summary>
    public enum CommsStatus
    {
        Running,
        Stopping,
        Stopped
    }
    /// <summary>
    /// Values reach the kernel through int casts and are matched against its replies, so members
    /// must not be reordered. They run from 0 in declaration order, with ENDCOMMAND fixed at
    /// 0xFFFF.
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
    /// Cast to int like COMMAND, so declaration order sets the wire values. The first unnumbered
    /// run goes from NO_SUBTYPE at 0 to LED_INDV_OFF at 52, and later runs continue from each
    /// explicit value.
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
        LED_FACTOR,
        LED_INDV_ON,
        LED_INDV_OFF,
        CC_TAMS_STD = 100,
        CC_RENAULT,
        CC_WS_BANDS,
        CC_O_ROUGH,
        CC_CURVATURE_K,
        CC_TEXTURE_T,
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
        RESULTS_MEASUREMENT = 151,
        FILEPATH = 152,
        SET_CURRENT_DB = 153,
        IMAGING = 154,
        SAVING = 155,
        ROBOTAMS = 156,
        OPTIMAP = 157,
        OPTIMAP_READER = 158,
        TAMS = 159,
        UNRECOGNISED_SUBTYPE = 160,
        UNRECOGNISED_COMMAND = 161,
        UNRECOGNISED_ADDRESS = 162,
        CORRUPT_CRC_ERROR = 163,
        FINISHED = 164,
        TIME = 165,
        COUNTING_STATE = 166,
        GO_TO_MAIN = 167,
        GUI_MESSAGE_ON = 168,
        GUI_MESSAGE_OFF = 169,
        GUI_MESSAGE = 170,
        REBOOT_DEVICE = 171,
        MEAS_DELAY = 172,
        NOVASURF = 173,
        SPEC = 174,
        ASPEC = 175,
        GLOSS = 176,
        SHARPNESS = 177,
        LOGHAZE = 178,
        CONTRAST_HAZE = 179,
        SETPOINTID = 180,
        SETBODYID = 181,
        SETBODYTYPE = 182,
        SETCOLOURID = 183,
        MAKEPDFREPORT = 184,
        REQNEWUCID = 185,
        UNRECOGNISED_DATA = 186,
        ENABLE = 187,
        DISABLE = 188,
        SURF_TYPE_CHANGE = 189,
        ALGO_TYPE_CHANGE = 190,
        CC_ALGO_TYPE_CHANGE = 191,
        EC_ALGO_TYPE_CHANGE = 192,
        RM_ALGO_TYPE_CHANGE = 193,
        SERIAL_NUMBER = 194,
        UPDATE = 195,
        SPARKLE = 1000,
        CELL = 1001,
        ROUGHNESS = 1002,
        WAVINESS = 1003,
        CURVE = 1004,

        /// <summary>
        /// These entries reuse existing values: CALIBRATION_WHITE equals WHITE (2),
        /// CALIBRATION_BLACK_SPEC equals START (13), CALIBRATION_BLACK_ASPEC equals ASPEC (175),
        /// CALIBRATION_HEIGHT equals RESET (12) and CALIBRATION_LED_FACTOR equals LED_FACTOR (50).
        /// Comparisons cannot tell such pairs apart.
        /// </summary>
        CALIBRATION_WHITE = 2,
        CALIBRATION_BLACK_SPEC = 13,
        CALIBRATION_BLACK_ASPEC = 175,
        CALIBRATION_HEIGHT = 12,
        CALIBRATION_LED_FACTOR = 50,
        /// <summary>
        /// ERROR_CAMERA shares 0 with NO_SUBTYPE, so ProcessCommunicationsCommand treats an
        /// ERROR_RESPONSE with no subtype as a camera error.
        /// </summary>
        ERROR_CAMERA = 0,

        ENDSUBTYPE = 0xFFFF
    }
    /// <summary>
    /// Header that the native parser fills through a pointer, so field order and types must match
    /// what the wrapper writes. Its size also sets how many header bytes WaitForMainData removes.
    /// </summary>
    public struct ROI_Packet
    {
        public UInt32 length;//Length of entire packet
        public UInt32 sourceaddress;
        public UInt32 targetaddress;
        public Char sequenceID;
        public COMMAND command;
        public SUBTYPE subtype;
        public Char reserved1;
        public Char reserved2;
        public Char reserved3;
        public Char reserved4;
        public UInt32 crc;
    }

    /// <summary>
    /// Runs on its own thread for each packet. Exceptions thrown below, including the licensing
    /// errors from FullStatusUpdateResponse, end in the outer catch and are only logged.
    /// </summary>
    private async Task ProcessCommunicationsCommand(ROI_Packet inputPacket, byte[] inputData)
    {
        // Checked before the switch: such a packet raises CommunicationError with a hardware
        // exception and is not processed further.
        if (inputPacket.command == COMMAND.ERROR_RESPONSE && inputPacket.subtype == SUBTYPE.ERROR_CAMERA)
        {
            var ex = new DeviceCommunicationException(AesthetixErrorCodes.E38UnableToCommunicateWithHardware, "Unable to communicate with the cameras. The device may be unplugged. Please reconnect the device.", ExceptionCategory.Hardware);
            CommunicationError?.Invoke(this, ex);
            return;
        }

        try
        {
            switch (inputPacket.command)
            {
                case COMMAND.ACK:
                    break;
                case COMMAND.CALIBRATION_RESPONSE:
                    // Failed is written before Finished, so a poller that sees CalibrationFinished
                    // true then reads the matching CalibrationFailed value.
                    CalibrationFailed = inputPacket.subtype == SUBTYPE.FAILURE;
                    CalibrationFinished = true;
                    break;
                // Only FULL_STATUS settings replies are acted on; other subtypes are dropped.
                case COMMAND.SETTINGS_RESPONSE:
                    if (inputPacket.subtype is SUBTYPE.FULL_STATUS)
                    {
                        await FullStatusUpdateResponse(inputData);
                    }
                    break;
                // Subtypes other than START and FINISHED are ignored.
                case COMMAND.MEASUREMENT_RESPONSE:
                    switch (inputPacket.subtype)
                    {
                        case SUBTYPE.START:
                            // The image thread stores measurement images only once this object
                            // exists with seven-entry sparkle lists.
                            LastAesthetixResult = new AesthetixCompositeResultDto();
                            break;
                        // The BSON payload holds the measurement values. Images come separately on
                        // the image socket, possibly after this packet, so the handler waits for
                        // them below.
                        case SUBTYPE.FINISHED:
                            try
                            {
                                using (BsonDataReader reader = new BsonDataReader(new MemoryStream(inputData)))
                                {
                                    // Replace makes the serializer create new objects and
                                    // collections for values in the payload, instead of adding to
                                    // those already on the result.
                                    var serializer = new JsonSerializer
                                    {
                                        ObjectCreationHandling = ObjectCreationHandling.Replace
                                    };

                                    // Without a preceding START, the payload is not applied, yet
                                    // MeasurementReceived is still set below.
                                    if (LastAesthetixResult != null)
                                    {
                                        serializer.Populate(reader, LastAesthetixResult);
                                        // The serial number comes from the last status update, not
                                        // from the measurement payload.
                                        LastAesthetixResult.InstrumentSn = SerialNumber;

                                        // Wait for image data coming from the socket!
                                        var deltaTime = 0;
                                        // Every 10 ms, each name in ImageNames is checked against
                                        // its property, and names without a case below count as
                                        // present. After 20 s (2000 passes), hasTimedOut is set at
                                        // the start of a pass. That pass records the missing
                                        // names, they are logged, and the loop ends.
                                        var hasTimedOut = false;
                                        var hasAllFields = false;
                                        const int computeWaitInterval = 10;
                                        const int computeTimeOutMilliseconds = 20000;
                                        var faultyFields = new List<string>();
                                        var imagesCollected = LastAesthetixResult;
                                        // A result without ImageNames skips the wait entirely.
                                        if (imagesCollected?.ImageNames != null)
                                        {
                                            while (!hasAllFields)
                                            {
                                                if (deltaTime >= computeTimeOutMilliseconds)
                                                    hasTimedOut = true;

                                                hasAllFields = true;
                                                // Names are compared lower-cased and without angle
                                                // brackets, unlike the identifiers on the image
                                                // socket.
                                                foreach (var imageName in LastAesthetixResult.ImageNames)
                                                {
                                                    // Make sure to update here if you add new images to the dto
                                                    switch (imageName.ToLowerInvariant())
                                                    {
                                                        case "hdr_image":
                                                            if (LastAesthetixResult.HdrImageOriginal == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "scratch_image":
                                                            if (LastAesthetixResult.ScratchImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "scratch_overlay":
                                                            if (LastAesthetixResult.ScratchOverlay == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sur_image":
                                                            if (LastAesthetixResult.SurfaceImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_albedo":
                                                            if (LastAesthetixResult.SparkleAlbedoImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        // Indexing the LED lists needs at least six shade
                                                        // and seven sparkle entries. A shorter list throws,
                                                        // and the catch below logs the raw payload without
                                                        // setting MeasurementReceived.
                                                        case "shade_image_0":
                                                            if (LastAesthetixResult.LedShadeImages[0] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shade_image_1":
                                                            if (LastAesthetixResult.LedShadeImages[1] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shade_image_2":
                                                            if (LastAesthetixResult.LedShadeImages[2] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shade_image_3":
                                                            if (LastAesthetixResult.LedShadeImages[3] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shade_image_4":
                                                            if (LastAesthetixResult.LedShadeImages[4] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shade_image_5":
                                                            if (LastAesthetixResult.LedShadeImages[5] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_0":
                                                            if (LastAesthetixResult.LedSparkleImages[0] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_1":
                                                            if (LastAesthetixResult.LedSparkleImages[1] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_2":
                                                            if (LastAesthetixResult.LedSparkleImages[2] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_3":
                                                            if (LastAesthetixResult.LedSparkleImages[3] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_4":
                                                            if (LastAesthetixResult.LedSparkleImages[4] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_5":
                                                            if (LastAesthetixResult.LedSparkleImages[5] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_reduced_6":
                                                            if (LastAesthetixResult.LedSparkleImages[6] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_0":
                                                            if (LastAesthetixResult.LedSparkleOverlays[0] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_1":
                                                            if (LastAesthetixResult.LedSparkleOverlays[1] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_2":
                                                            if (LastAesthetixResult.LedSparkleOverlays[2] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_3":
                                                            if (LastAesthetixResult.LedSparkleOverlays[3] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_4":
                                                            if (LastAesthetixResult.LedSparkleOverlays[4] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_5":
                                                            if (LastAesthetixResult.LedSparkleOverlays[5] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "sparkle_overlay_6":
                                                            if (LastAesthetixResult.LedSparkleOverlays[6] == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "shape_image":
                                                            if (LastAesthetixResult.ShapeImageOriginal == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "cell_overlay":
                                                            if (LastAesthetixResult.CellOverlay == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "waviness_image":
                                                            if (LastAesthetixResult.WavinessImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "spot_image":
                                                            if (LastAesthetixResult.SpotImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "cross_cut_image":
                                                            if (LastAesthetixResult.CrossCutImage == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "cc_full_overlay":
                                                            if (LastAesthetixResult.CrossCutFullOverlay == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                        case "cc_found_overlay":
                                                            if (LastAesthetixResult.CrossCutFoundOverlay == null)
                                                            {
                                                                hasAllFields = false;
                                                                if (hasTimedOut)
                                                                    faultyFields.Add(imageName);
                                                            }

                                                            break;
                                                    }
                                                }

                                                // A timeout only logs; processing continues with
                                                // whatever images have arrived.
                                                if (hasTimedOut)
                                                {
                                                    RLog.Error(
                                                        $"Communications Measurement Timeout, Mia Images {string.Join(", ", faultyFields)}");
                                                    break;
                                                }

                                                // Sleeping blocks only this packet's own thread, so
                                                // the image reader keeps filling the result
                                                // meanwhile.
                                                Thread.Sleep(computeWaitInterval);
                                                deltaTime += computeWaitInterval;
                                            }
                                        }
                                    }
                                }

                                // Regenerate Texture3DPlotData
                                var shapeImageData = LastAesthetixResult?.ShapeImageOriginal;
                                // Shape payloads of 16 bytes or fewer are skipped, and so is a
                                // null result from GetFloatPixels; Texture3DPlotData is then left
                                // unchanged.
                                if (shapeImageData != null && shapeImageData.Length > 16)
                                {
                                    var heightPixels = AesthetixImageCodec.GetFloatPixels(shapeImageData,
                                        out var width,
                                        out var height);
                                    if (heightPixels != null)
                                    {
                                        // Rows are flipped vertically before plotting. The height
                                        // values themselves are kept, with 0.0091522 as the pixel
                                        // size in both directions.
                                        var flippedY = AesthetixImageCodec.InverseYAxis(heightPixels, height);

                                        LastAesthetixResult!.Texture3DPlotData = new(flippedY)
                                        {
                                            Rows = height,
                                            Columns = width,
                                            PixelSizeX = 0.0091522,
                                            PixelSizeY = 0.0091522,
                                        };
                                        // MinValue and MaxValue are taken from the stored height
                                        // data after construction.
                                        LastAesthetixResult.Texture3DPlotData.MaxValue =
                                            LastAesthetixResult.Texture3DPlotData.HeightData.Max();
                                        LastAesthetixResult.Texture3DPlotData.MinValue =
                                            LastAesthetixResult.Texture3DPlotData.HeightData.Min();
                                    }
                                }

                                // Regenerate Gloss3DPlotData
                                var hdrImage = LastAesthetixResult?.HdrImageOriginal;
                                // Gloss plot data needs both an HDR image and a GlossValue from
                                // the payload.
                                if (hdrImage != null && hdrImage.Length > 16 && LastAesthetixResult!.GlossValue != null)
                                {
                                    var glossValue = LastAesthetixResult.GlossValue.Value;
                                    var hdrPixels = AesthetixImageCodec.GetFloatPixels(hdrImage, out var width,
                                        out var height);
                                    if (hdrPixels != null)
                                    {
                                        // An empty or non-positive image is skipped, which also
                                        // keeps the division below away from zero.
                                        var pixelDataMax = hdrPixels.Length > 0 ? hdrPixels.Max() : 0f;
                                        if (pixelDataMax > 0)
                                        {
                                            // Scales the image so its brightest pixel equals the
                                            // gloss value. With GlossValue 90 and a maximum pixel
                                            // of 1800, each pixel is multiplied by 0.05, so 1800
                                            // becomes 90 and 900 becomes 45.
                                            var floatArray = AesthetixImageCodec.InverseYAxis(hdrPixels, height)
                                                .Select((a) =>
                                                    a * (float)(glossValue / pixelDataMax))
                                                .ToArray();
                                            LastAesthetixResult.Gloss3DPlotData = new(floatArray)
                                            {
                                                Rows = height,
                                                Columns = width,
                                                PixelSizeX = 0.005,
                                                PixelSizeY = 0.005
                                            };
                                            LastAesthetixResult.Gloss3DPlotData.MaxValue =
                                                LastAesthetixResult.Gloss3DPlotData.HeightData.Max();
                                            LastAesthetixResult.Gloss3DPlotData.MinValue =
                                                LastAesthetixResult.Gloss3DPlotData.HeightData.Min();
                                        }
                                    }
                                }

                                // Set only after the payload, the image wait and the plot data are
                                // done, so a caller that sees true can read the finished result.
                                MeasurementReceived = true;
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged with the payload rendered from BSON to
                                // JSON, falling back to hex when the payload cannot be read as
                                // BSON.
                                try
                                {
                                    using var writer = new MemoryStream(inputData);
                                    using var reader = new BsonDataReader(writer);
                                    var data = Newtonsoft.Json.Linq.JToken.Load(reader);
                                    RLog.Error(ex, "Communications Measurement Error. Raw data: {RawData}", data.ToString(Formatting.None));
                                }
                                catch
                                {
                                    // Log the raw data as a hex string so it can still be inspected
                                    RLog.Error(ex, "Communications Measurement Error. Raw data (hex): {RawData}", Convert.ToHexString(inputData));
                                }

                            }
                            break;
                    }
                    break;
                case COMMAND.HARDWARE_RESPONSE:
                    // PERIOD is the subtype StartKernel sends with its HARDWARE_REQUEST; a reply
                    // with PERIOD is logged as a button press.
                    if (inputPacket.subtype is SUBTYPE.PERIOD)
                    {
                        RLog.Info("Device button pressed.");
                    }

                    break;
                // Error responses other than the camera error are only logged.
                case COMMAND.ERROR_RESPONSE:
                    RLog.Warning("Received error response: {command}, Subtype: {subtype}, Data length: {length}", inputPacket.command, inputPacket.subtype, inputPacket.length);
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Communications error in communications command tree.");
        }
    }


    /// <summary>
    /// Applies a full-status reply. The device settings are rebuilt from the BSON payload, logged
    /// against their previous values, and checked for a missing license. A missing license with
    /// hardware attached stops the kernel, downloads a license once and restarts it; a second
    /// occurrence throws.
    /// </summary>
    private async Task FullStatusUpdateResponse(byte[] inputData)
    {
        await using var decisionData = new MemoryStream(inputData);
        await using var reader = new BsonDataReader(decisionData);

        JsonSerializer serializer = new();

        // The old settings are kept only to show changes in the log.
        var oldDeviceSettings = AesthetixDeviceSettings;
        // A fresh object means fields absent from the payload fall back to the type's defaults
        // instead of keeping earlier values.
        AesthetixDeviceSettings = new AesthetixDeviceSettings();
        serializer.Populate(reader, AesthetixDeviceSettings);

        // Only the first space-separated token of the firmware version is kept: "1.4.2 build 17"
        // becomes "1.4.2".
        var tempFirmware = AesthetixDeviceSettings.FirmwareVersion?.Trim();
        if (!string.IsNullOrEmpty(tempFirmware) && tempFirmware.Contains(' '))
            AesthetixDeviceSettings.FirmwareVersion = tempFirmware.Split(' ')[0];


        // A line gets a "(before: …)" suffix when its old value was set and differs; for the two
        // booleans, only when the old value was true. The doubled braces in the interpolated line
        // leave a literal {LicenseAvailable} placeholder for the logger.
        RLog.Info(
            "Aesthetix Status Update.\n\n"
            + "Serial Number:      {SerialNumber}"
            + (!string.IsNullOrEmpty(oldDeviceSettings?.SerialNumber) && oldDeviceSettings.SerialNumber != AesthetixDeviceSettings.SerialNumber ? " (before: " + oldDeviceSettings.SerialNumber + ")" : "")
            + "\nHardware ID:        {HardwareId}"
            + (!string.IsNullOrEmpty(oldDeviceSettings?.HardwareIdentifier) && oldDeviceSettings.HardwareIdentifier != AesthetixDeviceSettings.HardwareIdentifier ? " (before: " + oldDeviceSettings.HardwareIdentifier + ")" : "")
            + "\nHardware connected: {HardwareConnected}"
            + (oldDeviceSettings?.IsHardwareConnected == true && oldDeviceSettings.IsHardwareConnected != AesthetixDeviceSettings.IsHardwareConnected ? $" (before: {oldDeviceSettings.IsHardwareConnected})" : "")
            + $"\nLicense available:  {{LicenseAvailable}}"
            + (oldDeviceSettings?.LicenseAvailable == true && oldDeviceSettings.LicenseAvailable != AesthetixDeviceSettings.LicenseAvailable ? $" (before: {oldDeviceSettings.LicenseAvailable})" : "")
            + "\n",
            AesthetixDeviceSettings.SerialNumber ?? "-",
            AesthetixDeviceSettings.HardwareIdentifier ?? "-",
            AesthetixDeviceSettings.IsHardwareConnected.ToString(),
            AesthetixDeviceSettings.LicenseAvailable.ToString());

        // The kernel is stopped first, so the restarted kernel starts with the downloaded license
        // file.
        if (AesthetixDeviceSettings.IsHardwareConnected && !AesthetixDeviceSettings.LicenseAvailable)
        {
            RLog.Warning("Hardware license not available, waiting for stopped communication thread...");
            await StopKernel();

            // First occurrence per normal start: the license is downloaded into the file that
            // HALCON_LICENSE_FILE points at, and the kernel is restarted with
            // restartAfterLicenseUpdate true so this flag stays set. If the license is still
            // missing after that restart, the throw below is reached instead.
            if (!_licenseCheckDownloadExecuted)
            {
                _licenseCheckDownloadExecuted = true;

                RLog.Warning("Hardware license not available. Starting license update... ");
                var licenseUpdater = new LicenseUpdater();
                // A failed download throws instead of restarting; like the other throws here,
                // ProcessCommunicationsCommand catches and logs it.
                if (!await licenseUpdater.DownloadLatestLicenseFile(_halconLicenseFile))
                {
                    throw new DeviceConnectException(AesthetixErrorCodes.E33UnableToUpdateLicense,
                        "Unable to update hardware license. Download did not succeed. Please check your internet connection and try again.", ExceptionCategory.Licensing);
                }

                await StartKernel(_applicationPath, _settingsPath, _logPath, true);
                return;
            }

            // Reached when the license is still missing after the one allowed download and
            // restart.
            throw new DeviceConnectException(AesthetixErrorCodes.E33UnableToUpdateLicense,
                "License update failed. Please check the internet connection and restart the application. If it still fails, please contact Jalsavo Instruments support.", ExceptionCategory.Licensing);
        }

        // Connected hardware without a serial number is only logged, and
        // IsHardwareConnectedAndLoaded stays false in that case.
        if (IsHardwareConnected && string.IsNullOrEmpty(SerialNumber))
        {
            RLog.Error("Received hardware ready signal but serial number is empty.");
            return;
        }
    }

    /// <summary>
    /// Encodes a raw kernel frame as PNG and stores it in the named result property. The raw bytes,
    /// plus optional scale and crop metadata, are recorded under the property's database location
    /// name. propertyName must name an existing property, or the reflection call at the end throws.
    /// </summary>
    private void StoreImage(string propertyName, byte[] rawInput,
        CropMargins? crop = null, double? millimetersPerPixel = null)
    {
        var result = LastAesthetixResult;
        if (result == null)
            return;

        // No crop means zero margins, so the whole frame is encoded.
        var c = crop ?? default;
        var encoded = AesthetixImageCodec.EncodePng(rawInput, c.Left, c.Right, c.Top, c.Bottom);
        // An encode failure drops the image, and neither the property nor any metadata is set.
        if (encoded == null)
        {
            RLog.Warning("Could not encode kernel image frame ({length} bytes).", rawInput.Length);
            return;
        }

        if (ImagePropertyToDbLocationName.TryGetValue(propertyName, out var locationName))
        {
            // Raw bytes are kept alongside the PNG; a later frame for the same location overwrites
            // the entry.
            result.RawImageBytes[locationName] = rawInput;

            if (millimetersPerPixel.HasValue)
                result.ImageScales[locationName] = new()
                {
                    MillimetersPerPixel = millimetersPerPixel.Value
                };
            // The crop region is recorded only when the frame header parses, and its size is the
            // frame minus the margins. A 2448×2048 frame with margins 518/517/207/180 gives a
            // region at (518, 207) of 1413×1661.
            if (crop.HasValue)
            {
                var margins = crop.Value;
                if (AesthetixImageCodec.TryParseHeader(rawInput, out var frame))
                    result.ImageCropRegions[locationName] = new()
                    {
                        X = margins.Left,
                        Y = margins.Top,
                        Width = frame.Width - margins.Left - margins.Right,
                        Height = frame.Height - margins.Top - margins.Bottom,
                        SourceWidth = frame.Width,
                        SourceHeight = frame.Height,
                    };
            }
        }

        typeof(AesthetixCompositeResultDto).GetProperty(propertyName)!.SetValue(result, encoded);
    }

    /// <summary>
    /// List variant for per-LED images. The PNG goes into slot index of the named
    /// List&lt;byte[]&gt; property, and metadata keys get an index suffix. The list must already
    /// have that slot, because nothing is appended.
    /// </summary>
    private void StoreImageInList(string propertyName, int index, byte[] rawInput,
        Jalsavo.DataVault.Entities.Business.Measurements.ImageLightSourceMetadata? lightSource = null,
        double? millimetersPerPixel = null)
    {
        var result = LastAesthetixResult;
        if (result == null)
            return;

        // Per-LED sparkle frames and slanted shade images always span the whole
        // frame — there is no per-image crop to apply.
        var encoded = AesthetixImageCodec.EncodePng(rawInput, 0, 0, 0, 0);
        if (encoded == null)
        {
            RLog.Warning("Could not encode kernel image frame ({length} bytes).", rawInput.Length);
            return;
        }

        // A property that is not a List<byte[]>, or an index outside the list, silently drops the
        // image after it has been encoded.
        if (typeof(AesthetixCompositeResultDto).GetProperty(propertyName)!.GetValue(result) is not List<byte[]> list ||
            index < 0 || index >= list.Count)
            return;

        if (ImagePropertyToDbLocationName.TryGetValue(propertyName, out var locationName))
        {
            // For a location name L and index 3, the key is "L_3", so each LED image gets its own
            // raw-bytes, light-source and scale entries.
            var indexedLocationName = $"{locationName}_{index}";
            result.RawImageBytes[indexedLocationName] = rawInput;

            if (lightSource != null)
                result.ImageLightSources[indexedLocationName] = lightSource;
            if (millimetersPerPixel.HasValue)
                result.ImageScales[indexedLocationName] = new()
                {
                    MillimetersPerPixel = millimetersPerPixel.Value
                };
        }

        list[index] = encoded;
    }

    /// <summary>
    /// Sends a command with a UTF-8 text payload. The payload is copied to the start of a buffer
    /// 100 bytes longer than itself, the native wrapper writes the packet into that buffer, and the
    /// whole buffer is sent.
    /// </summary>
    public unsafe void SendData(COMMAND command, SUBTYPE subtype, string dataString)
    {
        // Only an existing, disconnected socket is rejected with a warning. When the socket is
        // null, this comparison is false, and the endpoint check below skips sending silently.
        if (_kernelMainSocket?.Connected == false)
        {
            RLog.Warning("Cannot send data while comms thread is not running. Command: {command}, Subtype: {subtype}", command, subtype);
            return;
        }

        // Without a local endpoint, such as before the first connect, nothing is sent and nothing
        // is logged.
        if (_kernelMainSocket?.LocalEndPoint != null)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(dataString);
                // The same packed local address is passed as both address arguments.
                var address = IpStringToIntConverter(((IPEndPoint)_kernelMainSocket.LocalEndPoint).Address.ToString());
                var address2 = IpStringToIntConverter(((IPEndPoint)_kernelMainSocket.LocalEndPoint).Address.ToString());
                byte[] array;

                if (bytes.Length > 0)
                {
                    // Example: "software" is 8 bytes, giving a 108-byte buffer and a payload
                    // length of 8; an empty string gives a 100-byte buffer and a length of 0.
                    array = new byte[100 + bytes.Length];
                    Array.Copy(bytes, 0, array, 0, bytes.Length);
                    fixed (byte* pointer = &array[0])
                    {
                        // Generate_Command works on the buffer in place, and whatever it leaves
                        // there is what Send transmits.
                        Comunications_Wrapper.Generate_Command(address, address2, (int)command, (int)subtype, pointer, bytes.Length);
                    }
                }
                else
                {
                    array = new byte[100];
                    fixed (byte* pointer2 = &array[0])
                    {
                        Comunications_Wrapper.Generate_Command(address, address2, (int)command, (int)subtype, pointer2, 0);
                    }
                }

                // Send errors are logged, not thrown, so callers get no signal of failure.
                _kernelMainSocket.Send(array);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Cannot send command and or data string");
            }
        }
    }

    /// <summary>
    /// Byte-array overload, used for BSON payloads. Unlike the string overload, it does not check
    /// Connected and relies only on the local endpoint check. A null array throws inside the try
    /// and is logged.
    /// </summary>
    public unsafe void SendData(COMMAND command, SUBTYPE subtype, byte[] data)
    {
        if (_kernelMainSocket?.LocalEndPoint != null)
        {
            try
            {
                var address = IpStringToIntConverter(((IPEndPoint)_kernelMainSocket.LocalEndPoint).Address.ToString());
                var address2 = IpStringToIntConverter(((IPEndPoint)_kernelMainSocket.LocalEndPoint).Address.ToString());


                byte[] array;
                // Example: a 300-byte BSON payload gets a 400-byte buffer and a payload length of
                // 300; an empty array gets 100 bytes and a length of 0.
                if (data.Length > 0)
                {
                    array = new byte[100 + data.Length];
                    Array.Copy(data, 0, array, 0, data.Length);
                    fixed (byte* pointer = &array[0])
                    {
                        Comunications_Wrapper.Generate_Command(address, address2, (int)command, (int)subtype, pointer, data.Length);
                    }
                }
                else
                {
                    array = new byte[100];
                    fixed (byte* pointer2 = &array[0])
                    {
                        Comunications_Wrapper.Generate_Command(address, address2, (int)command, (int)subtype, pointer2, 0);
                    }

                }
                _kernelMainSocket.Send(array);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Cannot send command and or data array");
            }
        }
    }
}
