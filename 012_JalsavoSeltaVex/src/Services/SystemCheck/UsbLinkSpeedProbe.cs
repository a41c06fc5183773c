/*
 * Counts, for each USB root hub the host reports, how many ports support USB 3, how many at most
 * USB 2 and how many neither. It walks the host controller device names HCD0 to HCD31 and asks
 * each controller for its root hub's name. It then opens that hub, reads the port count from its
 * node information and asks the hub, port by port, which protocols that port supports. Controllers
 * that cannot be opened or named are skipped. A hub that cannot be opened or read ends the whole
 * call with a Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Jalsavo.SeltaVex.Services.SystemCheck
{
    /// <summary>
    /// Reads the USB root hubs' port capabilities through the USB host controller and hub IOCTLs (Windows).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class UsbLinkSpeedProbe
    {
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareWrite = 0x2;
        private const uint OpenExisting = 3;
        // CTL_CODE(FILE_DEVICE_USB, 258, METHOD_BUFFERED, FILE_ANY_ACCESS): HCD_GET_ROOT_HUB_NAME and USB_GET_NODE_INFORMATION
        private const uint IoctlGetRootHubName = 0x220408;
        /// <summary>
        /// Both constants carry the same control code, because the root hub name request and the
        /// node information request share function 258. The handle it is sent to decides which one
        /// is meant: a controller handle in GetRootHubName, a hub handle in the port loop.
        /// </summary>
        private const uint IoctlGetNodeInformation = 0x220408;
        // CTL_CODE(FILE_DEVICE_USB, 279, METHOD_BUFFERED, FILE_ANY_ACCESS): USB_GET_NODE_CONNECTION_INFORMATION_EX_V2
        private const uint IoctlGetNodeConnectionInformationExV2 = 0x22045C;
        /// <summary>
        /// These are bits of SupportedUsbProtocols. The port loop tests USB 3 before USB 2, so a
        /// port reporting both counts only as USB 3.
        /// </summary>
        private const uint Usb110 = 0x1, Usb200 = 0x2, Usb300 = 0x4;
        /// <summary>
        /// This is the upper bound of the HCD index scan; controllers numbered at or above it are
        /// never looked at.
        /// </summary>
        private const int MaxHostControllers = 32;

        /// <summary>
        /// One entry per root hub: how many of its ports support USB 3, how many at most USB 2, and how many
        /// only USB 1.1 or nothing reported.
        /// </summary>
        public static IEnumerable<(int Usb3, int Usb2, int Other)> RootHubPortCapabilities()
        {
            // The list is filled completely before returning, so every handle is opened and closed
            // inside this call rather than during a caller's enumeration.
            var hubs = new List<(int, int, int)>();
            for (var i = 0; i < MaxHostControllers; i++)
            {
                using var controller = Open($@"\\.\HCD{i}");
                if (controller.IsInvalid)
                    continue;

                // A null name means the controller's name request failed, and that controller adds
                // no entry.
                var rootHubName = GetRootHubName(controller);
                if (rootHubName == null)
                    continue;

                using var hub = Open(@"\\.\" + rootHubName);
                if (hub.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open root hub " + rootHubName);

                // USB_NODE_INFORMATION (packed): NodeType (4), USB_HUB_DESCRIPTOR: length, type, bNumberOfPorts, ...
                var nodeInformation = new byte[76];
                if (!DeviceIoControl(hub, IoctlGetNodeInformation, nodeInformation, nodeInformation.Length, nodeInformation, nodeInformation.Length, out _, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to read root hub " + rootHubName);
                // Byte 6 is bNumberOfPorts: NodeType takes 4 bytes, then the descriptor's length
                // is at 4 and its type at 5. Ports are numbered from 1 up to this count.
                int portCount = nodeInformation[6];

                int usb3 = 0, usb2 = 0, other = 0;
                for (var port = 1; port <= portCount; port++)
                {
                    // USB_NODE_CONNECTION_INFORMATION_EX_V2: ConnectionIndex, Length, SupportedUsbProtocols, Flags
                    var connection = new byte[16];
                    // The input names the port as ConnectionIndex, gives the structure length of
                    // 16 and sets all three protocol bits as the protocols asked about. The reply
                    // overwrites the same buffer, and the protocol field is read back from offset
                    // 8.
                    BitConverter.GetBytes(port).CopyTo(connection, 0);
                    BitConverter.GetBytes(connection.Length).CopyTo(connection, 4);
                    BitConverter.GetBytes(Usb110 | Usb200 | Usb300).CopyTo(connection, 8);
                    var protocols = DeviceIoControl(hub, IoctlGetNodeConnectionInformationExV2, connection, connection.Length, connection, connection.Length, out _, IntPtr.Zero)
                        ? BitConverter.ToUInt32(connection, 8)
                        : 0;
                    // A failed request leaves protocols at 0, so that port lands in the third
                    // tally, the same as a port that only supports USB 1.1.
                    if ((protocols & Usb300) != 0)
                        usb3++;
                    else if ((protocols & Usb200) != 0)
                        usb2++;
                    else
                        other++;
                }
                hubs.Add((usb3, usb2, other));
            }
            return hubs;
        }

        private static string? GetRootHubName(SafeFileHandle controller)
        {
            // USB_ROOT_HUB_NAME: ActualLength (4) followed by the UTF-16 name
            var buffer = new byte[512];
            if (!DeviceIoControl(controller, IoctlGetRootHubName, buffer, buffer.Length, buffer, buffer.Length, out _, IntPtr.Zero))
                return null;
            // ActualLength includes its own 4-byte field, so 4 is subtracted; for example, an
            // ActualLength of 40 decodes 36 bytes, which is 18 UTF-16 characters. Clamping to 512
            // and to 0 keeps the read inside the buffer.
            var actualLength = Math.Min(BitConverter.ToInt32(buffer, 0), buffer.Length);
            return Encoding.Unicode.GetString(buffer, 4, Math.Max(0, actualLength - 4)).TrimEnd('\0');
        }

        /// <summary>
        /// Returns an invalid handle instead of throwing when the device cannot be opened. Callers
        /// check IsInvalid and take the error from Marshal.GetLastWin32Error.
        /// </summary>
        private static SafeFileHandle Open(string path)
            => CreateFile(path, GenericWrite, FileShareWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, int inBufferSize,
            byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
    }
}
